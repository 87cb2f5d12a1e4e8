namespace QuasaRo.Core.CognitiveService.Azure.Data
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// StringEnumerableExtensions
    /// </summary>
    internal static class StringEnumerableExtensions
    {
        /// <summary>
        /// Upper-cases the first letter of each string; the rest is kept as it is.
        /// </summary>
        public static IEnumerable<string> UppercaseFirst(this IEnumerable<string> values)
        {
            return values.Select(v => string.IsNullOrEmpty(v) ? v : char.ToUpper(v[0]) + v.Substring(1));
        }
    }
}
