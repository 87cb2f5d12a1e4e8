using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using EPiServer.Core;
using EPiServer.PlugIn;
using ImageStoreNET.Classes.Data;
using ImageStoreNET.Classes.Handlers;
using ImageStoreNET.Classes.Util;
using ImageStoreNET.CMS;

namespace ImageStoreNET.Developer.WebControls
{
    /// <summary>
    /// This property is used to represent the values stored for an QuasaRo file in EpiServer.
    /// It is used to show IV complex media.
    /// </summary>
    [PageDefinitionTypePlugIn]
    [Serializable]
    public class PropertyQuasaRoComplexMedia : PropertyString, IQuasaRoTraceableContent
    {
        private PropertyComplexMediaControl complexMediaControl;

        /// <summary>
        /// Create the media control.
        /// </summary>
        public PropertyQuasaRoComplexMedia()
        {
            complexMediaControl = new PropertyComplexMediaControl();
        }

        public PropertyQuasaRoComplexMedia(int dataObjectID, string width, string height, string loop)
        {
            complexMediaControl = new PropertyComplexMediaControl();
            complexMediaControl.DataObjectID = dataObjectID;
            complexMediaControl.Width = width;
            complexMediaControl.Height = height;
            complexMediaControl.Loop = loop;
        }

        public override IPropertyControl CreatePropertyControl()
        {
            // Both constructors set this, so the fallback applies only if it is later cleared; the
            // same control instance is returned every call.
            if (complexMediaControl != null)
                return complexMediaControl;
            return new PropertyComplexMediaControl();
        }

        /// <summary>
        /// Uses the <see cref="TableRowLayout.Default"/> row layout.
        /// </summary>
        public TableRowLayout RowLayout
        {
            get { return TableRowLayout.Default; }
        }

        /// <summary>
        /// A cached list of image URL's.
        /// </summary>
        private System.Collections.Generic.List<string> _usedFileURLList;

        /// <summary>
        /// Used to update imageusage type of QuasaRo.
        /// </summary>
        public System.Collections.Generic.List<string> UsedFileURLList
        {
            get
            {
                // The stored string is recorded only if it parses as a URL; otherwise the result
                // stays null and parsing is retried on the next call.
                if (_usedFileURLList == null && String != null)
                {
                    UrlBuilder requestUrl = UrlBuilder.ParseUrl(String);
                    if (requestUrl != null)
                    {
                        _usedFileURLList = new System.Collections.Generic.List<string>();
                        _usedFileURLList.Add(String);
                    }
                }
                return _usedFileURLList;
            }
        }
    }

}
