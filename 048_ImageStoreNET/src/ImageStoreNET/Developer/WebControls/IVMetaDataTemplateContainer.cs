using System.Web.UI;
using ImageStoreNET.Developer.Core;

namespace ImageStoreNET.Developer.WebControls
{
    /// <summary>
    /// Container for template controls.
    /// </summary>
    public class IVMetaDataTemplateContainer : Control, INamingContainer
    {
        private IVMetaData _metaData;

        /// <summary>
        /// The curretly running metadata object used by the control.
        /// </summary>
        public IVMetaData CurrentMetaData
        {
            get { return _metaData; }
        }
 
        /// <summary>
        /// Instantiate a new container.
        /// </summary>
        /// <param name="metaData">Metadata to hold.</param>
        public IVMetaDataTemplateContainer(IVMetaData metaData)
        {
            // The metadata is fixed at construction; template bindings read it through
            // CurrentMetaData.
            _metaData = metaData;
        }
    }
}
