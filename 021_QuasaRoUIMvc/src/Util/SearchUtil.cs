using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.ComponentModel;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.UI.Mvc.Models.Search;

namespace QuasaRo.UI.Mvc.Util
{
    public static class SearchUtil
    {
        /// <summary>
        /// appSettings key; "true" makes the library show the media type groups without asking the
        /// search engine for content-type facet counts.
        /// </summary>
        public const string UseStaticMediaTypeGroupsKey = "iv:useStaticMediaTypeGroups";

        public static bool ShouldUseStaticMediaTypeGroups =>
            string.Equals(ConfigurationManager.AppSettings[UseStaticMediaTypeGroupsKey], "true", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The separator a <see cref="MetadataOptionSplits"/> member names by its display name.
        /// </summary>
        public static string GetMetadataOptionSplitValue(MetadataOptionSplits split)
        {
            return split.GetAttribute<EnumDisplayNameAttribute>().DisplayName;
        }

        /// <summary>
        /// Every media type group that has a content-type prefix, that is all but Other.
        /// </summary>
        public static IEnumerable<MediaTypeGroup> GetNonOtherMediaTypeGroups()
        {
            return Enum.GetValues(typeof(MediaTypeGroup)).Cast<MediaTypeGroup>()
                .Where(g => g != MediaTypeGroup.Other);
        }

        /// <summary>
        /// The built-in properties (modified by, modified) followed by the user-defined metadata
        /// definitions.
        /// </summary>
        public static List<MediaMetadataSearchOption> GetMetadataSearchOptions()
        {
            var options = new List<MediaMetadataSearchOption>
            {
                new MediaMetadataSearchOption
                {
                    MetadataDefinitionId = (int)MediaMetadataOptionPropertyAssignedId.ModifiedBy,
                    MetadataName = nameof(MediaMetadataOptionPropertyAssignedId.ModifiedBy),
                    MetadataType = MetadataTypes.String
                },
                new MediaMetadataSearchOption
                {
                    MetadataDefinitionId = (int)MediaMetadataOptionPropertyAssignedId.Modified,
                    MetadataName = nameof(MediaMetadataOptionPropertyAssignedId.Modified),
                    MetadataType = MetadataTypes.DateTime
                }
            };

            var query = new MetadataDefinitionQuery();
            query.Filter.MetadataDefinitionType = MetadataDefinitionTypes.User;
            var definitions = IVObjectFactory.GetInstance<IMetadataDefinitionService>().Find(query);
            options.AddRange(definitions.OrderBy(d => d.Name).Select(d => new MediaMetadataSearchOption
            {
                MetadataDefinitionId = d.Id,
                MetadataName = d.Name,
                MetadataType = d.MetadataType
            }));
            return options;
        }
    }
}
