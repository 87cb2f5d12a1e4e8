using System.Web;
using System.Web.Mvc;

using QuasaRo.Client;
using QuasaRo.Client.Api;
using QuasaRo.Common.Configuration;
using QuasaRo.Common.Data;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Services;
using QuasaRo.Common.Text;
using QuasaRo.Common.Util;
using QuasaRo.Common.Util.NetworkCredentialCache;
using QuasaRo.Core.Search;
using QuasaRo.Core.Search.Query;
using QuasaRo.Core.Uploading;
using QuasaRo.UI.Mvc.Common;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.UI.Mvc.Models;
using QuasaRo.UI.Mvc.Models.AzureCognitiveServicesCV;

namespace QuasaRo.UI.Mvc.Controllers.Services {
    public class LibraryService {
    }
}
