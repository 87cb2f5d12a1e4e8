using System.Web.UI.WebControls;
using System.Web.UI;
using ImageStoreNET.Developer.Core;
using ImageStoreNET.CMS.EPiServer;
using EPiServer.Core;

namespace ImageStoreNET.Developer.WebControls
{
    /// <summary>
    /// Class CategoryTemplateContainer serves as a container for databinding of CategoryList templates. It exposes a property CurrentCategory
    /// </summary>
    public class IVCategoryTemplateContainer : Control, INamingContainer
    {
        IVCategory _category = null;

        public IVCategory CurrentCategory
        {
            get { return _category; }
        }

        public IVCategoryTemplateContainer(IVCategory category)
        {
            _category = category;
        }
    }
}
