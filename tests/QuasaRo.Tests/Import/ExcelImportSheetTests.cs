using System;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using ExcelMediaImporter.Excel;
using ExcelMediaImporter.Jobs;
using ExcelMediaImporter.Storage;
using QuasaRo.ContentTransfer.Common;
using Xunit;

namespace QuasaRo.Tests.Import
{
    public class ExcelImportSheetTests
    {
        [Fact]
        public void ImportSheet_RowsBelowMediaPathBecomeMediaFiles()
        {
            var file = Path.Combine(Path.GetTempPath(), "import-" + Guid.NewGuid().ToString("N") + ".xlsx");
            using (var book = new XLWorkbook())
            {
                var ws = book.Worksheets.Add("Import");
                ws.Cell(2, 2).Value = "Media Path";
                ws.Cell(3, 2).Value = "images/a.jpg";
                ws.Cell(3, 3).Value = "Products";
                ws.Cell(3, 4).Value = "Shoes/Red; Sale";
                ws.Cell(3, 5).Value = "Title=Red shoe";
                ws.Cell(4, 2).Value = "/data/b.png";
                book.SaveAs(file);
            }
            try
            {
                var info = new ImportJobInfo { MaxNumberOfMedia = 10 };
                using (var workbook = new ExcelWorkbook(file))
                {
                    var sheet = workbook.GetWorksheet("Import");
                    var header = sheet.FindString("Media Path").GetCell(CellTarget.Below);
                    var scope = sheet.Range[header, sheet.Cells[header.Row - 1 + info.MaxNumberOfMedia, header.Column + 5]];
                    foreach (Microsoft.Office.Interop.Excel.Range row in scope.Rows)
                    {
                        try { info.ImportJobList.Add(new ImportJob(row)); } catch (ApplicationException) { }
                    }
                }

                Exception last = null;
                var media = new ExcelMediaStorage(info).GetMedia("", ref last).Cast<MediaFile>().ToList();

                Assert.Equal(2, media.Count);
                Assert.Equal("images/a.jpg", media[0].RelativePath);
                Assert.Equal("Products", media[0].Vault);
                Assert.Equal(new[] { "Shoes/Red", "Sale" }, media[0].Categories);
                Assert.Equal(new[] { "Title=Red shoe" }, media[0].Metadata);
                Assert.Equal("/data/b.png", media[1].PhysicalPath);
                Assert.Null(media[1].Categories);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
