using System.Collections.Generic;

namespace QuasaRo.Common.Security
{
    /// <summary>
    /// One page of user names; TotalRecords counts every match.
    /// </summary>
    public class FindUsersByNameResult
    {
        public int TotalRecords { get; set; }

        public IList<string> Users { get; set; }
    }
}
