using System.IO;

namespace QuasaRo.Common.Services
{
    /// <summary>
    /// Repeated calls with the returned id append chunks to the same upload.
    /// </summary>
    public interface IUploadService : IService
    {
        /// <summary>
        /// Upload file content to QuasaRo for further processing.
        /// </summary>
        /// <param name="content">A stream reference to the file</param>
        /// <param name="uploadFileId">If not null the content will be appended to the stream of the existing file</param>
        /// <returns>A unique ID for the added content in the form of a file guid</returns>
        string UploadFileContent(Stream content, string uploadFileId);
    }
}
