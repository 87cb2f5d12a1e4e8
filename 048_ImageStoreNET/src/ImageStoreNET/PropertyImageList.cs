using System.Collections.Generic;
using System.Web.UI;
using EPiServer.Core;
using EPiServer.PlugIn;
using ImageStoreNET.Classes.Data;
using ImageStoreNET.Classes.Util;
using ImageStoreNET.CMS;

namespace ImageStoreNET
{
    /// <summary>
    /// This property is used to represent the values stored for an QuasaRo file in EpiServer.
    /// </summary>
    [PageDefinitionTypePlugIn(DisplayName = "QuasaRoImageList")]
    public class PropertyImageList : PropertyNumber, IQuasaRoTraceableContent
    {

        /// <summary>
        /// Create the media control.
        /// </summary>
        /// <returns>MediaFileSelector</returns>
        public override IPropertyControl CreatePropertyControl()
        {
            return new PropertyImageListControl();
        }

        /// <summary>
        /// A cached list of image URL's.
        /// </summary>
        private List<string> _usedFileUrlList;
        
        /// <summary>
        /// Used to update imageusage type of QuasaRo.
        /// </summary>
        public List<string> UsedFileURLList
        {
            get
            {
                // If we only want to extract the fileurl list once for the image from the QuasaRo
                // database (for performance reasons) we will need to cache the result in a local list and
                // use that instead of the fileurllist from the database for later postback events.
                if (_usedFileUrlList == null && Number > 0)
                {
                    DataObjectList objects = new DataObjectList();
                    // Number is the image list id; each image becomes a URL via UrlFactory.
                    DataFactory.Instance.GetImageListImages(Number, objects, true);
                    if (objects.Count > 0)
                    {
                        _usedFileUrlList = new List<string>();
                        foreach (DataObject obj in objects)
                            _usedFileUrlList.Add(UrlFactory.GetUrl(obj.Id));
                    }
                }
                return _usedFileUrlList;
            }
        }
    }
}
