using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Core.Lib.Xml;
using Xunit;

namespace QuasaRo.Tests.Core
{
    public class XmpExportTests
    {
        [Fact]
        public void ExportedXmp_IsReadBackAsQuasaRoMetadata()
        {
            var doc = XmpDocument.CreateEmpty();
            doc.AppendXmpData(new ExportMetadataInfo
            {
                
                MediaItemId = 42,
                VaultName = "Press",
                Name = "photo.jpg",
                Metadata = new List<Metadata> { new MetadataString { Name = "Title", StringValue = "Sunset" } },
                Categories = new List<string> { "Nature", "Sky" }
            });

            var read = XmpDocument.FromXmpBytes(doc.ToBytes()).GetRawMetadataFromXmp();

            Assert.Equal(42, read.Single(m => m.Name == "quasaroCore:MediaItemId").Value);
            Assert.Equal("Press", read.Single(m => m.Name == "quasaroCore:Vault").Value);
            Assert.Equal("Sunset", read.Single(m => m.Name == "quasaro:Metadata_Title").Value);
            Assert.Equal("Nature, Sky", read.Single(m => m.Name == "quasaro:Categories").Value);
        }
    }
}
