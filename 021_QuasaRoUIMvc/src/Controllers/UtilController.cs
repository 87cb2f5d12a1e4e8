/*
 * Signed-in utility pages for one media item, plus a video trim preview. ViewConversions lists the
 * item's converted content through a service channel. The two POST actions invalidate those
 * conversions or clear the item's media information, then send the browser back to ViewConversions
 * for the same id. TrimVideo loads a video scaled to fit 400×400 and adds a trim when Start and
 * Stop differ. Every action fills the shared application model before rendering, so views can rely
 * on user name, roles and virtual path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using QuasaRo.Client;
using QuasaRo.Client.Query;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Services;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.UI.Mvc.Models.Util;

namespace QuasaRo.UI.Mvc.Controllers
{
    [Filters.Authorize]
    public class UtilController : ControllerBase
    {
        public ActionResult ViewConversions(int id)
        {
            var svc = Client.CreateChannel<IMediaConversionService>();
            var mediaContentReferences = svc.GetMediaContentReferences(id);

            var model = new ViewConversationsModel
            {
                MediaItemId = id,
                MediaContentReferences = mediaContentReferences
            };
            PopulateApplicationModel(model);

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult RemoveConvertedContent(int id)
        {
            var svc = Client.CreateChannel<IMediaConversionService>();
            // After the POST the redirect makes the browser load the listing with a GET, so
            // refreshing the page does not send the invalidation again.
            svc.InvalidateConversion(id, null);
            return RedirectToAction("ViewConversions", new { id });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ClearMediaInformation(int id)
        {
            var svc = Client.CreateChannel<IMediaConversionService>();
            svc.ClearMediaInformation(id, null);
            return RedirectToAction("ViewConversions", new { id });
        }

        [HttpGet]
        public ActionResult TrimVideo()
        {
            var model = new TrimVideoModel();
            PopulateApplicationModel(model);
            return View(model);
        }

        [HttpPost]
        public ActionResult TrimVideo(TrimVideoModel model)
        {
            PopulateApplicationModel(model);
            var client = ClientFactory.GetCurrentUserClient();
            var videoQuery = client.Load<Video>(model.MediaItemId).Resize(400, 400, ResizeMode.ScaleToFit);
            
            // The trim is only added when start and stop differ by more than 0.001. For example,
            // the form defaults of 0 and 0, or Start 3.0 and Stop 3.0, give the resized video
            // untrimmed.
            if (Math.Abs(model.Start - model.Stop) > 0.001)
            {
                videoQuery = videoQuery.ApplyEffects(new List<Effect>
                                                         {
                                                             new TrimEffect(model.Start, model.Stop)
                                                         });
            }

            // FirstOrDefault takes the first result, or null when there is none, and the view
            // receives it through model.Video.
            var video = videoQuery.FirstOrDefault();
            model.Video = video;
            return View(model);
        }
    }
}
