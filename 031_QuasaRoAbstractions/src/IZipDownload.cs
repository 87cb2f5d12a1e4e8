/*
 * Contract for zip archives of media content: build one from references and a format id, read it
 * back by key and byte range, and remove items against a deadline.
 */
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.Web;

namespace QuasaRo.Abstractions
{
    public interface IZipDownload
    {
        System.Threading.Tasks.Task RemoveItemsAsync(System.DateTime deadline, ICancellationToken cancellationToken);
        string MakeArchive(IList<MediaContentReference> references, int mediaFormatId);
        IMediaContentSource ReadArchive(string key, Range range);
    }
}
