using System;
using System.IO;
using System.Linq;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Exceptions;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.Storage.Data;
using QuasaRo.Core.Storage.Default;
using QuasaRo.Core.Storage.DiskStorage;
using QuasaRo.Core.Storage.FolderStorage;
using QuasaRo.Core.Storage.SmallMediaStorage;
using Xunit;

namespace QuasaRo.Tests.DataAccess
{
    /// <summary>Each storage of QuasaRo.Core.Storage stores content (where it can) and reads it back.</summary>
    [Collection("DataAccess")]
    public class StorageTests
    {
        static readonly byte[] Bytes = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();

        public StorageTests(DataAccessFixture db) { Assert.True(db.Updated); }

        static DbMediaContentReference Reference(string id) => new DbMediaContentReference { MediaContentReferenceId = id, Name = "photo.jpg", ContentType = "image/jpeg" };

        static BinaryHttpMediaContent Content(DbMediaContentReference reference) => new BinaryHttpMediaContent(reference, new BufferedMediaContentSource(Bytes) { TotalLength = Bytes.Length });

        static byte[] Read(IMediaStorage storage, DbMediaContentReference reference, MediaContentRequestParameters parameters)
        {
            var content = (BinaryHttpMediaContent)storage.ReadMediaContent(reference, parameters);
            return content.ContentSource.GetBytes();
        }

        static string TempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "quasaro-storage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void SmallMediaStorageKeepsContentInTheDatabase()
        {
            var storage = new SmallMediaStorage();
            var reference = Reference("small1");
            var content = Content(reference);
            Assert.True(storage.CanStoreMedia(content));
            storage.StoreMedia(content);
            Assert.Equal(Bytes, Read(storage, reference, MediaContentRequestParameters.Stream));
            Assert.Equal(Bytes.Skip(100).Take(50), Read(storage, reference, new MediaContentRequestParameters(offset: 100, length: 50)));
            storage.RemoveMediaContent(reference);
            Assert.Throws<ContentNotFoundException>(() => storage.ReadMediaContent(reference, MediaContentRequestParameters.Stream));
        }

        [Fact]
        public void SmallMediaStorageReadsTheNewContentOfAStoredAgainId()
        {
            var storage = new SmallMediaStorage();
            var reference = Reference("small2");
            storage.StoreMedia(Content(reference));
            Assert.Equal(Bytes, Read(storage, reference, MediaContentRequestParameters.Stream));
            var newBytes = Bytes.Select(b => (byte)~b).ToArray();
            storage.StoreMedia(new BinaryHttpMediaContent(reference, new BufferedMediaContentSource(newBytes) { TotalLength = newBytes.Length }));
            Assert.Equal(newBytes, Read(storage, reference, MediaContentRequestParameters.Stream));
            storage.RemoveMediaContent(reference);
        }

        [Fact]
        public void DiskStorageWritesAFileUnderTheSavePath()
        {
            var folder = TempFolder();
            CoreConfigurationSection.Instance.AppSettings[DiskStorage.SavePathConfigurationName] = folder;
            var storage = new DiskStorage();
            var reference = Reference("disk1");
            var content = Content(reference);
            storage.StoreMedia(content);
            reference.MediaStorageValue = content.MediaStorageValue;
            Assert.Equal("disk1photo.jpg", StorageData.Parse(reference.MediaStorageValue).RelativePath);
            Assert.Equal(Bytes, File.ReadAllBytes(Path.Combine(folder, "disk1photo.jpg")));
            Assert.Equal(Bytes, Read(storage, reference, MediaContentRequestParameters.LocalStream));
            // the request of the Utility's "Move content" job; a file has no shared-access link
            Assert.Equal(Bytes, Read(storage, reference, MediaContentRequestParameters.Stream));
            Assert.Null(storage.ReadMediaContent(reference, MediaContentRequestParameters.UriWithSasToken));
            storage.RemoveMediaContent(reference);
            Assert.False(File.Exists(Path.Combine(folder, "disk1photo.jpg")));
        }

        [Fact]
        public void FolderStorageReadsAFileOfAConfiguredFolder()
        {
            var folder = TempFolder();
            File.WriteAllBytes(Path.Combine(folder, "photo.jpg"), Bytes);
            FolderStorageConfigurationHelper.Folders.Add(new FolderConfigurationElement { Id = 41, Path = folder, VaultId = 1 });
            var reference = Reference("folder1");
            reference.MediaStorageId = 41;
            reference.MediaStorageValue = new StorageData { RelativePath = "photo.jpg" }.ToJson();
            Assert.Equal(Bytes, Read(new FolderStorage(), reference, MediaContentRequestParameters.Stream));
        }

        [Fact]
        public void DummyMediaStorageServesItsPlaceholderImages()
        {
            var content = (BinaryMediaContentBase)new DummyMediaStorage().ReadMediaContent(new DbMediaContentReference { MediaStorageId = 2 }, MediaContentRequestParameters.Stream);
            var bytes = content.GetBytes();
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, bytes.Take(2));
            Assert.Equal(bytes.Length, content.TotalLength);
        }
    }
}
