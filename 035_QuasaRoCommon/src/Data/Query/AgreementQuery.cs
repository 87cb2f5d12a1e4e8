using System;
using System.Globalization;

namespace QuasaRo.Common.Data.Query
{
    /// <summary>
    /// Query for agreements. A Take of 0 means the repository's default page size.
    /// </summary>
    [Serializable]
    public class AgreementQuery
    {
        public ValidToDateFilter ValidDateFilter { get; set; } = ValidToDateFilter.ShowAll;

        /// <summary>
        /// Matched against the agreement identifier and the comment.
        /// </summary>
        public string SearchTerm { get; set; }

        /// <summary>
        /// 0 means agreements of any media item.
        /// </summary>
        public int MediaItemId { get; set; }

        public int Take { get; set; }

        public int Skip { get; set; }

        /// <summary>
        /// Holds every field, the free-text one last, so two queries share a key only when they ask
        /// for the same rows.
        /// </summary>
        public string GetCacheKey()
        {
            return string.Join("|",
                ((int)ValidDateFilter).ToString(CultureInfo.InvariantCulture),
                MediaItemId.ToString(CultureInfo.InvariantCulture),
                Skip.ToString(CultureInfo.InvariantCulture),
                Take.ToString(CultureInfo.InvariantCulture),
                SearchTerm ?? string.Empty);
        }
    }
}
