/*
 * Sets up the Episerver editing UI for MediaReference properties that carry the "ivpropertymedia"
 * UI hint. ModifyMetadata reads the property's PropertyMediaSettings and passes width, height,
 * resize mode and a full property path to both the client editor and the on-page overlay. The
 * MetadataExtension helper builds that path by walking up the metadata parents to the content at
 * the top. If any step fails, the editor is swapped for an error widget that shows the exception
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using EPiServer.Core;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using EPiServer.Web;
using QuasaRo.Common.Data;
using QuasaRo.Common.Util;
using QuasaRo.EPiServer;
using QuasaRo.EPiServer.Common;

namespace QuasaRo.EPiServer.EditorDescriptor
{
    [EditorDescriptorRegistration(TargetType = typeof(MediaReference), UIHint = "ivpropertymedia")]
    public class PropertyMediaEditorDescriptor : global::EPiServer.Shell.ObjectEditing.EditorDescriptors.EditorDescriptor
    {
        /// <summary>
        /// Everything inside the try runs as one unit, so a failure at any step, including the
        /// casts, leaves the client with the error widget instead of a half-configured selector.
        /// </summary>
        public override void ModifyMetadata(global::EPiServer.Shell.ObjectEditing.ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
        {
            try
            {
                base.ModifyMetadata(metadata, attributes);
                var propertyMedia = (PropertyMedia)metadata.Model;
                var settings = (PropertyMediaSettings)propertyMedia.GetSetting(typeof(PropertyMediaSettings));

                metadata.AdditionalValues.Add("DropTargetType", "QuasaRoMedia");
                metadata.ClientEditingClass = "quasaro.editors.PropertyMediaSelector";
                var fullPath = new List<string>();
                // Only the list filled as a side effect is used here; the returned metadata is
                // discarded.
                metadata.FindTopMostContentMetadata(fullPath);

                // The editor and the overlay each get the same four values, so the dialog and the
                // on-page overlay work from identical size rules.
                metadata.EditorConfiguration.Add("width", settings.Width);
                metadata.EditorConfiguration.Add("height", settings.Height);
                metadata.EditorConfiguration.Add("resizeMode", settings.ResizeMode);
                // Example: a "Teaser" block property holding an "Image" property gives ["Teaser",
                // "Image"], joined by the resolver's default scope separator.
                metadata.EditorConfiguration.Add("fullName", string.Join(PropertyResolver.DefaultScopeNameSeparator.ToString(), fullPath));

                metadata.OverlayConfiguration.Add("width", settings.Width);
                metadata.OverlayConfiguration.Add("height", settings.Height);
                metadata.OverlayConfiguration.Add("resizeMode", settings.ResizeMode);
                metadata.OverlayConfiguration.Add("fullName", string.Join(PropertyResolver.DefaultScopeNameSeparator.ToString(), fullPath));

                // custom editor
                metadata.CustomEditorSettings["overlayType"] = "quasaro.editors.PropertyMediaOverlaySelector";
                metadata.OverlayConfiguration["customType"] = "quasaro.editors.PropertyMediaOverlaySelector";
            }
            catch (Exception ex)
            {
                metadata.ClientEditingClass = "quasaro.editors.PropertyMediaErrorWidget";
                var msg = PropertyMediaControlBase<PropertyMedia>.GetExceptionErrorMessageString(ex);
                // The message is wrapped in square brackets before it reaches the error widget.
                metadata.EditorConfiguration.Add("errorMessage", string.Format("[{0}]", msg));
            }
        }
    }

    public static class MetadataExtension
    {
        /// <summary>
        /// Works recursively. Each level puts its own PropertyName at the front of the list, so the
        /// names end up ordered from outermost to innermost. It stops at metadata with no parent
        /// whose model is IContent, and that level's name is not added.
        /// </summary>
        public static global::EPiServer.Shell.ObjectEditing.ExtendedMetadata FindTopMostContentMetadata(
            this global::EPiServer.Shell.ObjectEditing.ExtendedMetadata metadata, IList<string> fullPropertyName)
        {
            var modelIsContent = (metadata.Model as IContent != null);
            if (metadata.Parent == null && modelIsContent)
            {
                return metadata;
            }

            fullPropertyName.Insert(0, metadata.PropertyName);

            return FindTopMostContentMetadata(metadata.Parent, fullPropertyName);
        }
    }
}
