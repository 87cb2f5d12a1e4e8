/*
 * Extension methods for search models: one folds media-type facet counts into per-group totals
 * serialized as JSON, one picks a localized or raw name for a metadata search option, and two
 * split metadata options by the sign of their definition id.
 */
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;
using QuasaRo.UI.Mvc.Models.Search;
using QuasaRo.UI.Mvc.Util;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QuasaRo.UI.Mvc.Extensions
{
    public static class SearchExtensions
    {
        /// <summary>
        /// Converts a list of SearchFacetValue's to a serialized list of MediaTypeGroups with item counts
        /// </summary>
        /// <param name="searchFacetValues">Values to convert</param>
        /// <returns>A serialized dictionary of MediaTypeGroups with item counts</returns>
        public static string ToMediatypeGroup(this SearchFacetValue[] searchFacetValues)
        {
            // Groups only appear as keys once some facet value lands in them, so a group with no
            // matches is absent from the JSON rather than present with 0.
            var groupCounts = new Dictionary<MediaTypeGroup, int>();

            foreach (var facetValue in searchFacetValues)
            {
                //Find which group the value belongs to

                bool valueAddedToGroup = false;
                // The loop does not stop at the first match, so a value whose lowercased text
                // starts with the prefixes of two groups adds its count to both.
                foreach (var mediaTypeGroup in SearchUtil.GetNonOtherMediaTypeGroups())
                {
                    if (facetValue.Value.ToString().ToLower().StartsWith(mediaTypeGroup.GetAttribute<MediaTypeGroupIdentifierAttribute>().StartsWithString))
                    {
                        if (!groupCounts.ContainsKey(mediaTypeGroup))
                        {
                            groupCounts.Add(mediaTypeGroup, 0);
                        }
                        // Counts accumulate across facet values: two values of counts 3 and 4
                        // matching the same group give that group 7.
                        groupCounts[mediaTypeGroup] += facetValue.Count;
                        valueAddedToGroup = true;
                    }
                }

                //Is the value unknown

                if (!valueAddedToGroup)
                {
                    // Other receives only values that matched no group at all.
                    if (!groupCounts.ContainsKey(MediaTypeGroup.Other))
                    {
                        groupCounts.Add(MediaTypeGroup.Other, 0);
                    }
                    groupCounts[MediaTypeGroup.Other] += facetValue.Count;
                }
            }

            return JsonConvert.SerializeObject(groupCounts);
        }
        /// <summary>
        /// Gets the metadata properties name in the users culture, if defined
        /// </summary>
        public static string GetTranslatedMetadataName(this MediaMetadataSearchOption mo, System.Resources.ResourceManager resourceManager, System.Globalization.CultureInfo cultureInfo)
        {
            // Ids -1 and -2 look up a resource string keyed by "MediaMetadataOptionsProperty" plus
            // the metadata name in the given culture; every other id returns the stored name
            // unchanged.
            switch (mo.MetadataDefinitionId)
            {
                case -1:
                case -2:
                    return resourceManager.GetString("MediaMetadataOptionsProperty" + mo.MetadataName, cultureInfo);
                default:
                    return mo.MetadataName;
            }
        }

        public static List<MediaMetadataSearchOption> FilterSystemDefined(this List<MediaMetadataSearchOption> options)
        {
            // Negative ids count as system defined; an id of 0 is excluded by both this filter and
            // FilterUserDefined.
            return options.Where(x => x.MetadataDefinitionId < 0).ToList();
        }

        public static List<MediaMetadataSearchOption> FilterUserDefined(this List<MediaMetadataSearchOption> options)
        {
            return options.Where(x => x.MetadataDefinitionId > 0).ToList();
        }
    }
}
