/*
 * Model for the admin index page: the configured storage document and the server version document.
 */
using QuasaRo.Vidispine.Common.Data;

namespace QuasaRo.UI.Mvc.Models.Vidispine
{
    public class IndexModel : ApplicationModel
    {
        public StorageDocument StorageDocument { get; set; }
        public VersionDocument VersionDocument { get; set; }
    }
}
