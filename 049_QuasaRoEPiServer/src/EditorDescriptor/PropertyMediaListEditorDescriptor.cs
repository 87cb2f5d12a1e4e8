/*
 * Does for a List<MediaReference> property with the ivpropertymedialist hint what the single-media
 * descriptor does for one reference. It reads the settings, picks a thumbnail format id, renders
 * thumbnails for the whole list and configures the list selector widget. Unlike the single case,
 * it also sends a default thumbnail URL and sets only the overlay type, passing no overlay
 * configuration. A failure at any step shows the error widget with the bracketed message.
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
        TargetType = typeof(List<MediaReference>),
        UIHint = "ivpropertymedialist"
    )]
    public class PropertyMediaListEditorDescriptor : EditorDescriptor
    {
        public override void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
        {
            try
            {                
                base.ModifyMetadata(metadata, attributes);

                // The model must be a PropertyMediaList and the control a
                // PropertyMediaListControl; any other type throws and is caught below.
                var media = (PropertyMediaList)metadata.Model;
                var propertySettings = (PropertyMediaSettings)media.GetSetting(typeof(PropertyMediaSettings));

                var containerControl = (PropertyMediaListControl<MediaReference>)media.CreatePropertyControl();
                var thumbnailFormat = containerControl.DefaultThumbnailFormat;

                // A null or differently typed value becomes null here and is passed as such to
                // RenderThumbnails.
                var mediaList = media.Value as MediaReferenceList<MediaReference>;

                int clientFormatId = thumbnailFormat.Id;
                // Same rule as for a single media: if width, height or resize mode is set, a
                // format is made with the resize effect placed before the default effects, and its
                // id replaces the default one.
                if (propertySettings.Width != 0 || propertySettings.Height != 0 || propertySettings.ResizeMode != default(ResizeMode))
                {
                    var resizer = new ResizeEffect(propertySettings.Width, propertySettings.Height, propertySettings.ResizeMode);
                    var effectList = new List<Effect> { resizer };
                    effectList.AddRange(containerControl.DefaultThumbnailFormat.Effects);
                    var format = EPiServer.Common.MediaFormatUtil.GetThumbnailFormatWithEffects(effectList);
                    clientFormatId = format.Id;
                }

                metadata.AdditionalValues.Add("DropTargetType", "QuasaRoMedia");                
                containerControl.CurrentSettings = propertySettings;

                var scriptHelper = new ScriptHelper();
                var epiServerCommonPath = scriptHelper.EPiServerCommonPath;

                // mediaList is passed by ref, so RenderThumbnails may replace it; the cache it
                // returns goes to the client as thumbCache.
                var thumbnailCache = containerControl.RenderThumbnails(ref mediaList, epiServerCommonPath);
                // thumb gives the client one default image URL, built from the same common path as
                // the cache.
                var defaultThumb = containerControl.GetDefaultThumbnailUrl(epiServerCommonPath);

                metadata.ClientEditingClass = "quasaro.editors.PropertyMediaListSelector";
                metadata.EditorConfiguration.Add("width", propertySettings.Width);
                metadata.EditorConfiguration.Add("height", propertySettings.Height);
                metadata.EditorConfiguration.Add("resizeMode", propertySettings.ResizeMode);
                metadata.EditorConfiguration.Add("thumbFormatId", clientFormatId);
                metadata.EditorConfiguration.Add("thumbEffect", thumbnailFormat.Effects);                
                metadata.EditorConfiguration.Add("thumbCache", thumbnailCache);
                metadata.EditorConfiguration.Add("thumb", defaultThumb);                

                metadata.CustomEditorSettings["overlayType"] = "quasaro.editors.PropertyMediaListOverlaySelector";
            }
            catch (Exception ex)
            {
                metadata.ClientEditingClass = "quasaro.editors.PropertyMediaErrorWidget";
                string exceptionString = PropertyMediaControlBase<PropertyMedia>.GetExceptionErrorMessageString(ex);
                metadata.EditorConfiguration.Add("errorMessage", string.Format("[{0}]", exceptionString));
            }
        }
    }
}
