using System.Collections.Generic;

namespace QuasaRo.Web.Security
{
    /// <summary>
    /// One page of items; Count is the total number of items over all pages.
    /// </summary>
    public class DataPage<T>
    {
        public IList<T> Items { get; set; }
        public int Count { get; set; }
    }
}
