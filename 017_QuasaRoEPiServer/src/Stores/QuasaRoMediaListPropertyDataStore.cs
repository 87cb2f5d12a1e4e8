/*
 * REST store that returns what the media list editor needs to show thumbnails. That is the
 * thumbnail format id and effects, the rendered thumbnails, the list value as text and a default
 * thumbnail URL. In create mode it works on a new empty PropertyMediaList, and otherwise it loads
 * the property from the given content id and dotted property name. An error recorded while loading
 * is returned as the JSON data instead.
 */
using System.Collections.Generic;
using System.Web.Mvc;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.EPiServer.Common;
using EPiServer.Shell.Services.Rest;

namespace QuasaRo.EPiServer.Stores
{
    [RestStore("quasaromedialistpropertydatastore")]
    public class QuasaRoMediaListPropertyDataStore : QuasaRoPropertyDataStoreBase<PropertyMediaList>
    {
        [HttpGet]
        public JsonResult Get(string contextId, string propertyName, int width, int height, int resizeMode, string mode)
        {
            if (mode == "create")
            {
                IvProperty = new PropertyMediaList();
            }
            else
            {
                InitializeStore(contextId, propertyName);
            }

            if (LastError == null)
            {
                // A name path that matches nothing leaves the property null without setting an
                // error, so an empty list is used.
                if (IvProperty == null)
                {
                    IvProperty = new PropertyMediaList();
                }

                var control = (PropertyMediaListControl<MediaReference>)IvProperty.CreatePropertyControl();

                var format = control.DefaultThumbnailFormat;

                var value = IvProperty.Value as MediaReferenceList<MediaReference>;

                var id = format.Id;

                // Any nonzero width, height or mode puts a resize effect in front of the default
                // thumbnail effects, and that format's id is used. When all three are zero, the
                // default format id is kept.
                if (width != 0 || height != 0 || resizeMode != 0)
                {
                    var effect = new ResizeEffect(width, height, (ResizeMode)resizeMode);
                    var effectList = new List<Effect> { effect };

                    effectList.AddRange(control.DefaultThumbnailFormat.Effects);

                    var ivFormat = MediaFormatUtil.GetThumbnailFormatWithEffects(effectList);

                    id = ivFormat.Id;
                }


                // These settings come straight from the request, zeros included, whichever format
                // id was chosen above.
                control.CurrentSettings = new PropertyMediaSettings { Height = height, Width = width, ResizeMode = (ResizeMode)resizeMode };
                var scriptHelper = new ScriptHelper();
                // value is passed by ref, so RenderThumbnails may replace it before it is
                // serialized below.
                var renderedThumbnails = control.RenderThumbnails(ref value, scriptHelper.EPiServerCommonPath);
                var defaultThumbnail = control.GetDefaultThumbnailUrl(scriptHelper.EPiServerCommonPath);

                // Effects always come from the default format. A null list is sent as an empty
                // string.
                var result = new { FormatId = id, Effects = format.Effects, Thumbnails = renderedThumbnails, Value = (value != null ? value.ToString() : ""), DefaultUrl = defaultThumbnail };
                return new JsonResult { Data = result, JsonRequestBehavior = JsonRequestBehavior.AllowGet };

            }
            return new JsonResult { Data = LastError, JsonRequestBehavior = JsonRequestBehavior.AllowGet };
        }
    }
}
