/*
 * Lists, fetches, deletes and saves media formats for an authorized MVC front end, with every
 * service call going through the base controller's client or MediaFormatService. Any ImageFormat
 * is wrapped in an ImageFormatModel before it leaves the controller, whether it comes from the
 * list, from a single lookup or back from Store, so views and JSON callers see the model shape.
 */
using QuasaRo.Common.Data.Query;
using System;
using System.Web.Mvc;

using QuasaRo.Client.Query;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.UI.Mvc.Models;
using System.Linq;

namespace QuasaRo.UI.Mvc.Controllers
{
    [MvcAuthorize]
    public class MediaFormatController : ControllerBase
    {
        public ActionResult Index()
        {
            var formats = Client.CreateChannel<IMediaFormatService>().Find(new MediaFormatQuery());

            // Each ImageFormat entry is swapped in place for its ImageFormatModel wrapper; other
            // format types stay as the service returned them.
            for (int i = 0; i < formats.Count; i++)
            {
                var format = formats[i];
                if (format is ImageFormat)
                {
                    format = new ImageFormatModel(format as ImageFormat);
                    formats[i] = format;
                }
            }

            // Zip output formats come first, since true orders above false under descending order,
            // and the rest are ordered by name within each group.
            var model =
                new MediaFormatViewModel
                    {
                        MediaFormats = formats.OrderByDescending(mf => mf.MediaFormatOutputType == MediaFormatOutputTypes.Zip).ThenBy(mf=>mf.Name).ToList()
                    };
            return PartialView(model);
        }

        public ActionResult Get(int mediaFormatId)
        {
            // FirstOrDefault yields null when no id matches, and null fails the ImageFormat check,
            // so Json is given null.
            MediaFormatBase mediaFormat = Client.Query<MediaFormatBase>().FirstOrDefault(x => x.Id == mediaFormatId);

            if (mediaFormat is ImageFormat)
                mediaFormat = new ImageFormatModel(mediaFormat as ImageFormat);
            
            return Json(mediaFormat, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete(int mediaFormatId)
        {
            MediaFormatService.Delete(mediaFormatId);
            return new EmptyResult();
        }

        [ValidateAntiForgeryToken]
        public ActionResult Save(ImageFormatModel format)
        {
            // Invalid input throws instead of returning validation errors to the caller.
            if (!ModelState.IsValid)
            {
                throw new ApplicationException("Error in model");
            }

            // Persist UI changes to underlying data.
            format.PersistUiChanges();

            var imageFormat = new ImageFormat(format);
            // The export metadata effect is added only when a type other than None was chosen.
            if (format.ExportMetadataType != ExportMetadataTypes.None)
            {
                imageFormat.Effects.Add( new Common.Data.Effects.ExportMetadataEffect( format.ExportMetadataType ));
            }

            // The stored result is wrapped again, so the JSON reflects what the service returned
            // rather than what was posted.
            imageFormat = MediaFormatService.Store( imageFormat ) as ImageFormat;
            format = new ImageFormatModel( imageFormat );
            return Json( format );
        }
    }
}
