/*
 * Model for the orphan file page: one page of files with the offset and page size used to fetch
 * it.
 */
using QuasaRo.Vidispine.Common.Data;

namespace QuasaRo.UI.Mvc.Models.Vidispine
{
    public class OrphanFilesModel : ApplicationModel
    {
        public FileListDocument FileListDocument { get; set; }

        public int Start { get; set; }

        public int PageSize { get; set; }
    }
}
