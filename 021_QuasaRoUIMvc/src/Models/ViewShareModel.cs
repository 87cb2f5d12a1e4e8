using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Models
{
    /// <summary>
    /// The public page of a share, with its meta tags.
    /// </summary>
    public class ViewShareModel : IMetaModel
    {
        public ViewShareModel(MediaShare share)
        {
            Share = share;
        }

        public MediaShare Share { get; }

        public List<Meta> MetaList { get; set; } = new List<Meta>();
    }
}
