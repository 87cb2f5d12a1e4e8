using System;
using System.IO;
using System.Linq;
using QuasaRo.ContentTransfer.Common.Storage;
using Xunit;

namespace QuasaRo.Tests.Import
{
    public class FileSystemMediaStorageTests
    {
        [Fact]
        public void GetMedia_ScansTheFolderTreeForMediaFilesOnly()
        {
            var root = Path.Combine(Path.GetTempPath(), "fsms-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "a", "b"));
                foreach (var file in new[] { "top.jpg", "notes.txt", "a/logo.PNG", "a/b/deep.pdf", "a/b/data.xlsx" })
                    File.WriteAllText(Path.Combine(root, file), "x");

                Exception last = null;
                var media = new FileSystemMediaStorage(root).GetMedia("", ref last);

                var found = media.Select(m => Path.GetFileName(m.PhysicalPath)).OrderBy(n => n).ToList();
                Assert.Equal(new[] { "deep.pdf", "logo.PNG", "top.jpg" }, found);
                Assert.Null(last);
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
