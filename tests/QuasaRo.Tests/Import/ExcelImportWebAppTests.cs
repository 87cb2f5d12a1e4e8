using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using ClosedXML.Excel;
using ExcelMediaImporter.Jobs;
using QuasaRo.Client.Query;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Import.Core.Models;
using QuasaRo.Tests.Web;
using Xunit;

namespace QuasaRo.Tests.Import
{
    /// <summary>The importer's jobs (002) against the running web app, started as its Program starts them.</summary>
    [Collection("WebApp")]
    public class ExcelImportWebAppTests : IDisposable
    {
        readonly WebAppFixture _app;
        readonly string _folder = Path.Combine(Path.GetTempPath(), "excel-import-" + Guid.NewGuid().ToString("N"));
        readonly string _vault = "Excel import " + Guid.NewGuid().ToString("N").Substring(0, 8);
        readonly string _workingFolder = Environment.CurrentDirectory;

        public ExcelImportWebAppTests(WebAppFixture app)
        {
            _app = app;
            Directory.CreateDirectory(_folder);
            // the importer keeps processed_files.txt in the working folder
            Environment.CurrentDirectory = _folder;
            LoginModel.Instance.ApiUrl = _app.BaseUrl + "apiv2/";
            LoginModel.Instance.ClientIdentity = WebAppFixture.ClientId;
            LoginModel.Instance.ClientPassword = WebAppFixture.ClientSecret;
        }

        string Image(string name)
        {
            var path = Path.Combine(_folder, name);
            using (var bitmap = new Bitmap(32, 24)) bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            return path;
        }

        static MediaItem _stored;

        /// <summary>
        /// An image stored by the app (its StoreMediaJob) and read back as an Image: from then on the system metadata
        /// definitions the importer reads at its start (FileSize, ImageWidth, ImageHeight) exist, as in any
        /// installation that has stored images. Made once per test run.
        /// </summary>
        MediaItem StoredImage()
        {
            if (_stored != null) return _stored;
            var client = LoginModel.Instance.GetOrCreateClient();
            var vault = client.CreateChannel<IVaultService>().Save(new Vault { Name = "Stored " + _vault }, VaultServiceSaveOptions.Vault);
            string upload;
            using (var stream = File.OpenRead(Image("old.png")))
                upload = client.CreateChannel<IUploadService>().UploadFileContent(stream, null);
            var stored = client.CreateChannel<IMediaContentService>().StoreContentInVault(upload, "old.png", "image/png", vault.Id);
            var id = stored.Id;
            for (var i = 0; i < 40; i++)
            {
                _app.TriggerJob("StoreMediaJob");
                Thread.Sleep(3000);
                try
                {
                    client.Query<QuasaRo.Common.Data.Image>().Where(x => x.Id == id).IgnoreClientCache().Single();
                    return _stored = stored;
                }
                catch (QuasaRo.Client.QuasaRoClientException) { }
            }
            throw new TimeoutException("The app did not store the upload");
        }

        static void RunJob(IJob job)
        {
            var completed = new ManualResetEventSlim();
            EventHandler<EventArgs> done = (s, e) => completed.Set();
            JobEngine.Instance.JobCompleted += done;
            try
            {
                JobEngine.Instance.Run(job);
                Assert.True(completed.Wait(TimeSpan.FromMinutes(5)));
            }
            finally
            {
                JobEngine.Instance.JobCompleted -= done;
            }
        }

        [Fact]
        public void ImportMediaJobStoresTheSheetsImagesInTheVaultWithCategoriesAndMetadata()
        {
            StoredImage();
            var sheet = Path.Combine(_folder, "media.xlsx");
            using (var book = new XLWorkbook())
            {
                var ws = book.Worksheets.Add("Import");
                ws.Cell(1, 1).Value = "Media Path";
                ws.Cell(2, 1).Value = Image("red.png");
                ws.Cell(2, 2).Value = _vault;
                ws.Cell(2, 3).Value = "Shoes/Red";
                ws.Cell(2, 4).Value = "Title=Red shoe";
                ws.Cell(3, 1).Value = Image("blue.png");
                ws.Cell(3, 2).Value = _vault;
                book.SaveAs(sheet);
            }

            RunJob(new ImportMediaJob { InputFile = sheet, MaxNoOfItems = 10 });

            // the web app stores the uploads with its StoreMediaJob; until then they are not found
            var client = LoginModel.Instance.GetOrCreateClient();
            var vaultId = client.Query<Vault>().ToList().Single(v => v.Name == _vault).Id;
            var items = new System.Collections.Generic.List<MediaItem>();
            for (var i = 0; i < 30 && items.Count < 2; i++)
            {
                _app.TriggerJob("StoreMediaJob");
                Thread.Sleep(3000);
                items = client.Query<MediaItem>().Where(x => x.VaultId == vaultId).Where("MediaItemState:All")
                    .Include(x => x.Categories).Include(x => x.Metadata).IgnoreClientCache().ToList().OrderByDescending(m => m.Name).ToList();
            }
            Assert.Equal(new[] { "red.png", "blue.png" }, items.Select(i => i.Name));
            Assert.Equal("Red", items[0].Categories.Single().Name);
            Assert.Equal("Red shoe", items[0].Metadata.Single(m => m.Name == "Title").Value);
            Assert.Empty(items[1].Categories);
        }

        [Fact]
        public void ImportMediaJobFilesARelativePathWithoutCategoriesUnderItsFolder()
        {
            StoredImage();
            Directory.CreateDirectory(Path.Combine(_folder, "Boots"));
            Image(Path.Combine("Boots", "green.png"));
            var sheet = Path.Combine(_folder, "folder.xlsx");
            using (var book = new XLWorkbook())
            {
                var ws = book.Worksheets.Add("Import");
                ws.Cell(1, 1).Value = "Media Path";
                ws.Cell(2, 1).Value = "Boots/green.png";
                ws.Cell(2, 2).Value = _vault;
                book.SaveAs(sheet);
            }

            RunJob(new ImportMediaJob { InputFile = sheet, MaxNoOfItems = 10 });

            var client = LoginModel.Instance.GetOrCreateClient();
            var vaultId = client.Query<Vault>().ToList().Single(v => v.Name == _vault).Id;
            MediaItem item = null;
            for (var i = 0; i < 30 && item == null; i++)
            {
                _app.TriggerJob("StoreMediaJob");
                Thread.Sleep(3000);
                item = client.Query<MediaItem>().Where(x => x.VaultId == vaultId).Where("MediaItemState:All")
                    .Include(x => x.Categories).IgnoreClientCache().ToList().SingleOrDefault();
            }
            Assert.Equal("Boots", item.Categories.Single().Name);
        }

        [Fact]
        public void ImportMetadataJobUpdatesNameCategoriesAndMetadataOfExistingItems()
        {
            var stored = StoredImage();
            var sheet = Path.Combine(_folder, "metadata.xlsx");
            using (var book = new XLWorkbook())
            {
                var ws = book.Worksheets.Add("Import");
                ws.Cell(1, 1).Value = "Id"; ws.Cell(1, 2).Value = "Name"; ws.Cell(1, 3).Value = "Vault"; ws.Cell(1, 4).Value = "Categories"; ws.Cell(1, 5).Value = "Colour"; ws.Cell(1, 6).Value = "Approved";
                ws.Cell(2, 1).Value = stored.Id; ws.Cell(2, 2).Value = "new.png"; ws.Cell(2, 3).Value = _vault; ws.Cell(2, 4).Value = "Colours/Blue"; ws.Cell(2, 5).Value = "blue"; ws.Cell(2, 6).Value = "true";
                book.SaveAs(sheet);
            }

            // the importer's preset: a "*" column and a named column of the same metadata type
            var preset = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Presets", "Twice.json");
            Directory.CreateDirectory(Path.GetDirectoryName(preset));
            File.WriteAllText(preset, "{\"MetadataSettings\":{\"Columns\":[{\"Name\":\"*\",\"MetadataType\":\"System\"},{\"Name\":\"FileSize\",\"MetadataType\":\"System\"}]}}");
            var presetBefore = LoginModel.Instance.Preset;
            LoginModel.Instance.Preset = "Twice";
            try { RunJob(new ImportMetadataJob { InputFile = sheet }); }
            finally { LoginModel.Instance.Preset = presetBefore; File.Delete(preset); }

            var id = stored.Id;
            var item = LoginModel.Instance.GetOrCreateClient().Query<MediaItem>().Where(x => x.Id == id).Where("MediaItemState:All").Include(x => x.Categories).Include(x => x.Metadata).IgnoreClientCache().Single();
            Assert.Equal("new.png", item.Name);
            Assert.Equal("Blue", item.Categories.Single().Name);
            Assert.Equal("blue", item.Metadata.Single(m => m.Name == "Colour").Value);
            Assert.Equal(true, item.Metadata.Single(m => m.Name == "Approved").Value);
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _workingFolder;
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }
    }
}
