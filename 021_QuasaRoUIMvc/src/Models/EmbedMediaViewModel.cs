/*
 * Carries a Media, a preview URL string and a list of Meta values.
 */
using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Models
{
    public class EmbedMediaViewModel
    {

        public Media Media { get; set; }

        public string PreviewMediaUrl { get; set; }

        public List<Meta> MetaList { get; set; } 
    }
}
