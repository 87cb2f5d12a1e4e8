using QuasaRo.Abstractions;
using Xunit;

namespace QuasaRo.Tests.Core
{
    public class UploadContentIdTests
    {
        [Fact]
        public void IdsWithTheSameValueAreEqual_AndNewIdsDiffer()
        {
            var a = new UploadContentId("abc123");
            var b = new UploadContentId("abc123");

            Assert.True(a == b);
            Assert.Equal(a, b);
            Assert.Equal(a.GetHashCode(), b.GetHashCode());
            Assert.NotEqual(new UploadContentId("abc124"), a);
            Assert.NotEqual(new UploadContentId(), new UploadContentId());
        }

        [Fact]
        public void StorageValueJson_GivesItsUploadContentId_OrThrowsWhenMissing()
        {
            var fromJson = new UploadContentId("{\"uploadContentId\":\"abc123\",\"relativePath\":\"x.jpg\"}");

            Assert.Equal("abc123", fromJson.ToString());
            Assert.Equal(new UploadContentId("abc123"), fromJson);
            Assert.Throws<UploadContentIdMissingException>(() => new UploadContentId("{\"relativePath\":\"x.jpg\"}"));
        }
    }
}
