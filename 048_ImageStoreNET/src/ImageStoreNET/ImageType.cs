/*
 * Registers a page property type whose value is stored as a plain string and whose editing and
 * rendering are handed to ImageTypeControl. The PageDefinitionTypePlugIn attribute makes the type
 * available to the platform under the shown display name.
 */
using System;
using log4net;
using EPiServer;
using EPiServer.Core;
using EPiServer.Web.PropertyControls;
using EPiServer.Web;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using ImageStoreNET.Classes.Util;
using ImageStoreNET.Classes.Data;
using ImageStoreNET.Classes;
using ImageStoreNET.Classes.Handlers;
using Beldavia;
using Beldavia.Web.HTMLElements;
using Beldavia.Web;
using Beldavia.Web.JScript;
using EPiServer.PlugIn;

namespace ImageStoreNET
{
    /// <summary>
    /// PageDefinition plumbing
    /// </summary>
    [PageDefinitionTypePlugIn(DisplayName = "QuasaRoImage")]
    [Serializable]
    public class ImageType : PropertyString
    {
        #region Overrides

        /// <summary>
        /// Returns the named control.
        /// </summary>
        /// <returns>Control.</returns>
        public override IPropertyControl CreatePropertyControl()
        {
            // A new control is created on every call, so no control state is shared between
            // property instances or requests.
            return new ImageTypeControl();
        }

        #endregion
    }
}
