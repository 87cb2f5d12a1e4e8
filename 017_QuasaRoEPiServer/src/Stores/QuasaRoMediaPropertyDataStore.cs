/*
 * Builds the thumbnail data the client media property editor shows for one property. In "create"
 * mode it starts from an empty PropertyMedia; otherwise the base class loads the property named by
 * contextId and propertyName. When LastError is set after that, the error itself is returned as
 * the JSON body. Otherwise the request's size settings decide the thumbnail format, and the
 * rendered thumbnails and the property's value go back to the client.
 */
using System.Collections.Generic;
using System.Web.Mvc;
using EPiServer.Shell.Services.Rest;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Util;
using QuasaRo.EPiServer.Common;

namespace QuasaRo.EPiServer.Stores
{
    [RestStore("quasaromediapropertydatastore")]
    public class QuasaRoMediaPropertyDataStore : QuasaRoPropertyDataStoreBase<PropertyMedia>
    {
        [HttpGet]
        public JsonResult Get(string contextId, string propertyName, int width, int height, int resizeMode, string mode)
        {
            // Any other mode value, including null, goes through InitializeStore.
            if (mode == "create")
            {
                IvProperty = new PropertyMedia();
            }
            else
            {
                InitializeStore(contextId, propertyName);
            }

            if (LastError == null)
            {
                // If loading left no property, an empty one is used so rendering can still go
                // ahead.
                if (IvProperty == null)
                    IvProperty = new PropertyMedia();

                var propertyMediaControl = (PropertyMediaControl<MediaReference>)IvProperty.CreatePropertyControl();
                var defaultThumbnailFormat = propertyMediaControl.DefaultThumbnailFormat;
                var mediaReferenceValue = IvProperty.Value as MediaReference;

                int defaultThumbnailFormatId = defaultThumbnailFormat.Id;
                // Any nonzero size value adds a resize step. Example: width 300, height 0,
                // resizeMode 0 gives ResizeEffect(300, 0, (ResizeMode)0) first, then the default
                // format's effects. The format id for that list then replaces the default id. With
                // all three at 0, the default id is kept.
                if (width != 0 || height != 0 || resizeMode != 0)
                {
                    var resizeEffect = new ResizeEffect(width, height, (ResizeMode) resizeMode);

                    var effects = new List<Effect> { resizeEffect };
                    effects.AddRange(propertyMediaControl.DefaultThumbnailFormat.Effects);

                    var thumbFormat = MediaFormatUtil.GetThumbnailFormatWithEffects(effects);
                    defaultThumbnailFormatId = thumbFormat.Id;
                }

                // The control renders with the request's size settings, not the property's stored
                // ones.
                propertyMediaControl.CurrentSettings = new PropertyMediaSettings
                {
                    Height = height, 
                    Width = width, 
                    ResizeMode = (ResizeMode)resizeMode
                };

                var scriptHelper = new ScriptHelper();
                // The value is passed by ref, so RenderThumbnails may replace it. The Value sent
                // back below is the value after that call.
                var thumbnails = propertyMediaControl.RenderThumbnails(ref mediaReferenceValue,
                                                                 scriptHelper.EPiServerCommonPath);

                // DefaultThumbnailEffects comes from the default format alone, without the resize
                // effect, even when DefaultThumbnailId points at the resized format.
                var data = new
                               {
                                   // Default thumb format
                                   DefaultThumbnailId = defaultThumbnailFormatId,

                                   // Effects  
                                   DefaultThumbnailEffects = defaultThumbnailFormat.Effects,
                                   Thumbnails = thumbnails,
                                   Value = mediaReferenceValue == null ? "" : mediaReferenceValue.ToString()
                               };


                return new JsonResult
                    {
                        Data = data,
                        JsonRequestBehavior = JsonRequestBehavior.AllowGet
                    };
            }

            return new JsonResult
            {
                Data = LastError,
                JsonRequestBehavior = JsonRequestBehavior.AllowGet
            };
        }
    }
}
