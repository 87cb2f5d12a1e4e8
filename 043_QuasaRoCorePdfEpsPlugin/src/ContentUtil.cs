/*
 * Picks a path that doesn't exist yet in the system temp directory, named as a fresh GUID plus an
 * extension taken from the content's name or, failing that, its content type, so tools that
 * classify files by extension see the right type. Only the name is chosen; nothing is created on
 * disk.
 */
namespace QuasaRo.Core.PdfEpsPlugin
{
    using System;
    using System.IO;
    using System.Linq;

    using QuasaRo.Common.Lib.Web;
    using QuasaRo.Core.Common.Services;

    public static class ContentUtil
    {
        public static FileInfo GetTempFileNameMatchingContent(string name, string contentType, IMediaContentService mediaContentService = null)
        {
            string ext = GetExtension(name, contentType, mediaContentService);
            var tempDirectory = new DirectoryInfo(Path.GetTempPath());
            FileInfo tempFile = null;
            // Keeps drawing new GUID names until one doesn't exist yet; the loop has no fixed
            // limit.
            for (string guid = Guid.NewGuid() + ext;; guid = Guid.NewGuid() + ext)
            {
                string filename = Path.Combine(tempDirectory.FullName, guid);
                tempFile = new FileInfo(filename);
                if (!tempFile.Exists)
                    break;
            }

            return tempFile;
        }

        private static string GetExtension(string name, string contentType, IMediaContentService mediaContentService)
        {
            if (!string.IsNullOrEmpty(name))
            {
                // The extension keeps its dot and comes from the last dot: "report.v2.pdf" gives
                // ".pdf", while a name with no dot falls through to the content type.
                int index = name.LastIndexOf('.');
                if (index >= 0)
                {
                    return name.Substring(index);
                }
            }

            if (string.IsNullOrEmpty(contentType))
                throw new ArgumentException("You have to specify either a valid name '" + name + "' or contentType '" + contentType + "'.");

            string fileTypeEnding = "." + ContentTypeUtil.GetSubType(contentType);
            if (mediaContentService != null)
            {
                // The service's first registered extension wins; with no service or no match, the
                // subtype-based ending stays.
                fileTypeEnding = mediaContentService.LookupExtensions(contentType).FirstOrDefault() ?? fileTypeEnding;
            }

            return fileTypeEnding;
        }
    }
}
