/*
 * Holds a nullable column count and two nullable decimal widths, each a [DataMember] so
 * DataContract serialization includes it.
 */
using System;
using System.Runtime.Serialization;

namespace QuasaRo.UI.Mvc.Models
{
    [Serializable]
    [DataContract]
    public class CookieData
    {
        [DataMember]
        public int? Columns { get; set; }
        [DataMember]
        public decimal? NavigationColumnWidth { get; set; }
        [DataMember]
        public decimal? DetailsColumnWidth { get; set; }
    }
}
