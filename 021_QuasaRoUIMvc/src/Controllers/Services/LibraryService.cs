/*
 * Declares LibraryService as a class with no members, so it holds no state and carries no
 * behavior.
 */
using System.Web;
using System.Web.Mvc;

using QuasaRo.Client;
using QuasaRo.Common.Configuration;
using QuasaRo.Common.Data;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Services;
using QuasaRo.Common.Util;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.UI.Mvc.Models;

namespace QuasaRo.UI.Mvc.Controllers.Services {
    public class LibraryService {
    }
}
