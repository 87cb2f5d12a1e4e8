/*
 * Builds a one-line, human-readable summary of a search from the query text, category ids,
 * searched vault ids and hit count. The text is composed on the first read of Message and then
 * cached, so properties set after that read do not change it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Service
{
    public class SearchResult
    {
        private string _message;

        public IList<MediaItem> MediaItems { get; set; }
        public string SearchString { get; set; }
        public int[] CategoryId { get; set; }
        public IList<int> SearchedVaultsId { get; set; }
        public int PageSize { get; set; }
        public int PageNo { get; set; }

        public string Message
        {
            get
            {
                if (_message == null)
                {
                    StringBuilder sb = new StringBuilder("Searched ");

                    if (!string.IsNullOrEmpty(this.SearchString))
                        sb.Append("for '" + this.SearchString + "' ");

                    if (this.CategoryId != null)
                        sb.Append(" in category " + CategoryId.Aggregate(string.Empty, (s, i) => s + (s.Length > 0 ? "," : "") + i) + " ");

                    // A single vault id is named; a null list or any other count is reported as
                    // all vaults.
                    if (this.SearchedVaultsId != null && this.SearchedVaultsId.Count == 1)
                        sb.Append($"in vault {this.SearchedVaultsId[0]} ");
                    else sb.Append("in all vaults ");


                    int nr = 0;
                    // A null MediaItems list counts as zero hits.
                    if (this.MediaItems != null)
                        nr = this.MediaItems.Count;
                    sb.Append($"and found {nr} hits");
                    _message = sb.ToString();
                }

                return _message;
            }
        }
    }
}
