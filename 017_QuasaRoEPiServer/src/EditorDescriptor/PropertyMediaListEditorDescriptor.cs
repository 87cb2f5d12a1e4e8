/*
 * Sets up editing metadata for List<MediaReference> properties that carry the UI hint
 * "ivpropertymedialist". It reads PropertyMediaSettings from the PropertyMediaList model and names
 * the client editor and the overlay selector. It then passes width, height, resize mode and the
 * property's joined full name to both the editor and the overlay configuration. Any exception
 * replaces the editor with an error widget showing the formatted message.
 */
using System;
using System.Collections.Generic;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using EPiServer.Web;

namespace QuasaRo.EPiServer.EditorDescriptor
{
    [EditorDescriptorRegistration(TargetType = typeof(List<MediaReference>), UIHint = "ivpropertymedialist")]
    public class PropertyMediaListEditorDescriptor : global::EPiServer.Shell.ObjectEditing.EditorDescriptors.EditorDescriptor
    {
        public override void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
        {
            try
            {
                base.ModifyMetadata(metadata, attributes);

                // If the model is not a PropertyMediaList, this cast throws and control goes to
                // the error widget below. A missing settings object also ends there, at the first
                // read of its fields.
                var propList = (PropertyMediaList)metadata.Model;
                var settings = (PropertyMediaSettings)propList.GetSetting(typeof(PropertyMediaSettings));

                metadata.AdditionalValues.Add("DropTargetType", "QuasaRoMedia");

                metadata.ClientEditingClass = "quasaro.editors.PropertyMediaListSelector";

                var fullname = new List<string>();
                // Collects the property's name path into fullname. It is joined with the scope
                // name separator for both configurations below.
                metadata.FindTopMostContentMetadata(fullname);
                metadata.EditorConfiguration.Add("width", settings.Width);
                metadata.EditorConfiguration.Add("height", settings.Height);
                metadata.EditorConfiguration.Add("resizeMode", settings.ResizeMode);
                metadata.EditorConfiguration.Add("fullName", string.Join(PropertyResolver.DefaultScopeNameSeparator.ToString(), fullname));

                metadata.OverlayConfiguration.Add("width", settings.Width);
                metadata.OverlayConfiguration.Add("height", settings.Height);
                metadata.OverlayConfiguration.Add("resizeMode", settings.ResizeMode);
                metadata.OverlayConfiguration.Add("fullName", string.Join(PropertyResolver.DefaultScopeNameSeparator.ToString(), fullname));

                metadata.CustomEditorSettings["overlayType"] = "quasaro.editors.PropertyMediaListOverlaySelector";
                metadata.OverlayConfiguration["customType"] = "quasaro.editors.PropertyMediaListOverlaySelector";

            }
            catch (Exception ex)
            {
                // Entries added before the failure stay in the configurations. The error text is
                // sent wrapped in square brackets.
                metadata.ClientEditingClass = "quasaro.editors.PropertyMediaErrorWidget";
                var errorMessage = PropertyMediaControlBase<PropertyMedia>.GetExceptionErrorMessageString(ex);
                metadata.EditorConfiguration.Add("errorMessage", string.Format( "[{0}]", errorMessage));
            }
        }
    }
}
