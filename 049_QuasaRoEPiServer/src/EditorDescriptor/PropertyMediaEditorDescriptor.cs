/*
 * Chooses the edit-mode widget for a single media property of type MediaReference marked with the
 * ivpropertymedia hint, and fills in its editor and overlay configuration. ModifyMetadata reads
 * the property's settings, gets its control and default thumbnail format, and picks a thumbnail
 * format id. It then renders the thumbnails and hands the settings, format and cache to both the
 * client widget and its overlay. Any exception along the way swaps in an error widget that shows
 * the message instead.
 */
using System;
using System.Collections.Generic;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using System.Collections;
using System.Web.Mvc;
using QuasaRo.EPiServer.Common;
using QuasaRo.Common.Data;
using EPiServer.ServiceLocation;

using QuasaRo.Common.Data.Effects;

namespace QuasaRo.EPiServer.EditorDescriptor
{
    /// <summary>
    /// EditorDescriptor is used by the backend UI to determine the widget and settings
    /// for each input field in the Edit-mode.
    /// </summary>
    [EditorDescriptorRegistration(
        TargetType = typeof(MediaReference),
        UIHint = "ivpropertymedia"
    )]
    public class PropertyMediaEditorDescriptor : EditorDescriptor
    {
        public override void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
        {
            try
            {                
                base.ModifyMetadata(metadata, attributes);

                // A model that is not a PropertyMedia throws here and lands in the catch, so the
                // error widget is shown instead.
                var media = (PropertyMedia)metadata.Model;
                var propertySettings = (PropertyMediaSettings)media.GetSetting(typeof(PropertyMediaSettings));

                var containerControl = (PropertyMediaControl<MediaReference>)media.CreatePropertyControl();                
                var thumbnailFormat = containerControl.DefaultThumbnailFormat;

                // The as cast yields null when the value is empty or of another type, and that
                // null is still passed on to RenderThumbnails.
                var mediaReference = media.Value as MediaReference;

                int clientFormatId = thumbnailFormat.Id;
                // Any non-zero size or a non-default resize mode gives a separate format. For
                // example, Width 200, Height 0 and the default mode pass this test, and the format
                // is built from a 200 by 0 resize followed by the default format's own effects.
                if (propertySettings.Width != 0 || propertySettings.Height != 0 || propertySettings.ResizeMode != default(ResizeMode))
                {
                    var resizer = new ResizeEffect(propertySettings.Width, propertySettings.Height, propertySettings.ResizeMode);
                    var effectList = new List<Effect> {resizer};
                    effectList.AddRange(containerControl.DefaultThumbnailFormat.Effects);
                    var format = EPiServer.Common.MediaFormatUtil.GetThumbnailFormatWithEffects(effectList);
                    clientFormatId = format.Id;
                }

                metadata.AdditionalValues.Add("DropTargetType", "QuasaRoMedia");

                containerControl.CurrentSettings = propertySettings;

                var scriptHelper = new ScriptHelper();
                var epiServerCommonPath = scriptHelper.EPiServerCommonPath;

                // mediaReference is passed by ref, so the value later sent to the overlay as
                // mediaReference is whatever it holds after this call.
                var thumbnailCache = containerControl.RenderThumbnails(ref mediaReference, epiServerCommonPath); 
                metadata.ClientEditingClass = "quasaro.editors.PropertyMediaSelector";
                metadata.EditorConfiguration.Add("width", propertySettings.Width);
                metadata.EditorConfiguration.Add("height", propertySettings.Height);
                metadata.EditorConfiguration.Add("resizeMode", propertySettings.ResizeMode);
                metadata.EditorConfiguration.Add("thumbFormatId", clientFormatId);
                // thumbEffect carries only the default format's effects, even when thumbFormatId
                // names the resized format.
                metadata.EditorConfiguration.Add("thumbEffect", thumbnailFormat.Effects);
                metadata.EditorConfiguration.Add("thumbCache", thumbnailCache);

                metadata.OverlayConfiguration.Add("thumbCache", thumbnailCache);
                metadata.OverlayConfiguration.Add("thumbFormatId", clientFormatId);
               
                metadata.OverlayConfiguration.Add("width", propertySettings.Width);
                metadata.OverlayConfiguration.Add("height", propertySettings.Height);
                metadata.OverlayConfiguration.Add("resizeMode", propertySettings.ResizeMode);
                metadata.OverlayConfiguration.Add("mediaReference", mediaReference);
                // The indexer replaces any existing overlayType entry, where Add would throw on a
                // duplicate key.
                metadata.CustomEditorSettings["overlayType"] = "quasaro.editors.PropertyMediaOverlaySelector";

            }
            catch (Exception ex)
            {
                metadata.ClientEditingClass = "quasaro.editors.PropertyMediaErrorWidget";
                string exceptionString = PropertyMediaControlBase<PropertyMedia>.GetExceptionErrorMessageString(ex);
                // The message is wrapped in square brackets, so an error text abc reaches the
                // client as [abc].
                metadata.EditorConfiguration.Add("errorMessage", string.Format("[{0}]", exceptionString));
            }
        }
    }
}
