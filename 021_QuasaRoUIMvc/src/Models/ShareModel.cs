using System;
using System.Collections.Generic;

namespace QuasaRo.UI.Mvc.Models
{
    /// <summary>
    /// The share dialog's form: the items to share, the format they are delivered in, an optional
    /// expiry date and the share's title.
    /// </summary>
    public class ShareModel
    {
        public List<int> MediaItemId { get; set; } = new List<int>();

        public int MediaFormatId { get; set; }

        public DateTime? ExpiryDate { get; set; }

        public string Title { get; set; }
    }
}
