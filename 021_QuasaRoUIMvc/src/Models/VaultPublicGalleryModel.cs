/*
 * Holds one page of a vault's public gallery: the image flow, display width, meta tags, and the
 * paging state used by the IMetaModel and IPagerModel contracts.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using QuasaRo.Client;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Models
{
    public class VaultPublicGalleryModel : IMetaModel, IPagerModel
    {
        public int Width { get; set; }

        public ImageFlow<GalleryItem> ImageFlow { get; set; }

        public List<Meta> MetaList { get; set; } 

        public Vault Vault { get; set; }

        public int Page { get; set; }

        public int PageSize { get; set; }

        public bool HasMorePages { get; set; }
    }

}
