using System.IO;
using QuasaRo.Abstractions;

namespace QuasaRo.Core.Azure
{
    /// <summary>
    /// Keeps a local copy of an upload while it is appended to blob storage, so that the content
    /// it becomes is in the local content cache at once.
    /// </summary>
    public static class LocalCacheBlobHelper
    {
        private static string GetUploadPath(UploadContentId uploadContentId) => Path.Combine(LocalContentCache.Instance.UploadFolder, uploadContentId.ToString());

        public static void RegisterUploadContent(UploadContentId uploadContentId)
        {
            if (!LocalContentCache.Instance.Enabled)
            {
                return;
            }
            Directory.CreateDirectory(LocalContentCache.Instance.UploadFolder);
            File.Create(GetUploadPath(uploadContentId)).Dispose();
        }

        /// <summary>
        /// Only registered uploads are copied; content that cannot be read again (not seekable)
        /// ends the local copy of that upload.
        /// </summary>
        public static void AppendUploadContent(UploadContentId uploadContentId, Stream content)
        {
            if (!LocalContentCache.Instance.Enabled)
            {
                return;
            }
            var path = GetUploadPath(uploadContentId);
            if (!File.Exists(path))
            {
                return;
            }
            if (!content.CanSeek)
            {
                File.Delete(path);
                return;
            }
            using (var file = new FileStream(path, FileMode.Append, FileAccess.Write))
            {
                content.CopyTo(file);
            }
        }

        public static void MoveUploadContentToLocalCache(UploadContentId uploadContentId, string mediaContentReferenceId)
        {
            if (!LocalContentCache.Instance.Enabled)
            {
                return;
            }
            var path = GetUploadPath(uploadContentId);
            if (File.Exists(path))
            {
                LocalContentCache.Instance.AddFile(mediaContentReferenceId, path);
            }
        }
    }
}
