/*
 * Utility pages for signed-in users: media conversion inspection, a video trim preview, OAuth
 * token lookups, a paged media query and a SQL script listing. The conversion actions call the
 * media conversion service through a client channel and then redirect to ViewConversions, so the
 * page reloads with the media item's current references. The token pages resolve their repository
 * from the container on each call and pass the raw lookup result, which may be null, to the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using QuasaRo.Client.Exceptions;
using QuasaRo.Client.Query;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Lib.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Client;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.UI.Mvc.Areas.Utility.Models;
using QuasaRo.UI.Mvc.Filters;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
  [MvcAuthorize]
  public class UtilController : UtilityController
  {
    public ActionResult ViewConversions(int id)
    {
      var contents = Client.CreateChannel<IMediaConversionService>().GetMediaContentReferences(id);

      var m = new ViewConversationsModel()
      {
        MediaItemId = id,
        MediaContentReferences = contents
      };

      return View(m);
    }


    public ActionResult RemoveConvertedContent(int id)
    {
      Client.CreateChannel<IMediaConversionService>().InvalidateConversion(id, null);
      
      return RedirectToAction("ViewConversions", new {id = id});
    }

    public ActionResult ClearMediaInformation(int id)
    {
      Client.CreateChannel<IMediaConversionService>().ClearMediaInformation(id, null);

      return RedirectToAction("ViewConversions", new { id = id });
    }

    [HttpGet]
    public ActionResult TrimVideo()
    {
      var m = new TrimVideoModel();
      return View(m);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public ActionResult TrimVideo(TrimVideoModel model)
    {
      // The video is always resized to 400x400. A trim is applied only when start and stop differ
      // by more than 0.001, so 5.0 to 5.0005 loads the untrimmed video.
      var query = ClientFactory.GetCurrentUserClient().Load<Video>(model.MediaItemId).Resize(400, 400);
      if (Math.Abs(model.Start - model.Stop) > 0.001)
      {
        query = query.ApplyEffects(new List<Effect> {new TrimEffect(model.Start, model.Stop)});
      }
      var video = query.FirstOrDefault();

      model.Video = video;

      return View(model);
    }

    public ActionResult Base64()
    {
      return View();
    }

    public ActionResult OAuthAccessToken(string id)
    {
      var repo = IVObjectFactory.GetInstance<IOAuthAccessTokenRepository>();
      var ticket = repo.GetRegisteredAuthenticationTicket(id);

      return View(ticket);
    }

    public ActionResult OAuthAuthorizationToken(string id)
    {
      var repo = IVObjectFactory.GetInstance<IOAuthAuthorizationTokenRepository>();
      // The id is tried as a token first, then as a PIN.
      var ticket = repo.GetByToken(id) ?? repo.GetByPin(id);

      return View(ticket);
    }


    public ActionResult OAuthRefreshToken(string id)
    {
      var repo = IVObjectFactory.GetInstance<IOAuthRefreshTokenRepository>();
      var ticket = repo.GetById(id);

      return View(ticket);
    }


    /// <summary>
    /// page is zero-based: page 2 with pageSize 50 skips 100 items and takes 50.
    /// </summary>
    public ActionResult QueryMedia(int page = 0, int pageSize = 50, string orderBy = "")
    {
      var query = ClientFactory.GetCurrentUserClient().Query<MediaItem>();
      // Matching ignores case. An empty or unrecognised orderBy leaves the query unordered before
      // paging.
      switch (orderBy.ToLower())
      {
        case "id":
        case "id asc":
          query = query.OrderBy(c => c.Id);
          break;
        case "name":
        case "name asc":
          query = query.OrderBy(c => c.Name);
          break;
        case "date":
        case "date asc":
          query = query.OrderBy(c => c.DateAdded);
          break;
        case "id desc":
          query = query.OrderByDescending(c => c.Id);
          break;
        case "name desc":
          query = query.OrderByDescending(c => c.Name);
          break;
        case "date desc":
          query = query.OrderByDescending(c => c.DateAdded);
          break;
        default:
          break;
      }

      var m = new UtilQueryViewModel()
      {
        Page = page,
        PageSize = pageSize,
        OrderBy = orderBy,
        Items = query.Skip(page * pageSize).Take(pageSize).ToList()
      };

      return View(m);
    }


    public ActionResult RenderSql()
    {
      var allScripts = DatabaseSchemeUpdater.GetSqlScripts();

      // Nine batches, one per segment and type pair. The view receives them in this list order:
      // Main, then Pre, then Post, with types mixed within each segment.
      var m = new RenderSqlViewModel()
      {
        Batches = new List<IList<ScriptPart>>
        {
          allScripts.ToList(ScriptSegment.Main, ScriptType.General),
          allScripts.ToList(ScriptSegment.Main, ScriptType.Procedure),
          allScripts.ToList(ScriptSegment.Main, ScriptType.Table),
          allScripts.ToList(ScriptSegment.Pre, ScriptType.Table),
          allScripts.ToList(ScriptSegment.Pre, ScriptType.General),
          allScripts.ToList(ScriptSegment.Pre, ScriptType.Procedure),
          allScripts.ToList(ScriptSegment.Post, ScriptType.Procedure),
          allScripts.ToList(ScriptSegment.Post, ScriptType.Table),
          allScripts.ToList(ScriptSegment.Post, ScriptType.General)
        }
      };

      return View("RenderSql", m);
    }


  }

  /// <summary>
  /// Holds the script batches shown by RenderSql, one list of parts per batch.
  /// </summary>
  public class RenderSqlViewModel
  {
    public List<IList<ScriptPart>> Batches { get; set; }
  }
}
