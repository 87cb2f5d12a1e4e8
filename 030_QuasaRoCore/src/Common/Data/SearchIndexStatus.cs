using System;
using QuasaRo.Core.Common.Search;

namespace QuasaRo.Core.Common.Data
{
    [Serializable]
    public class SearchIndexStatus
    {
        [Newtonsoft.Json.JsonProperty("activeIndex")]
        public SearchIndexInfo ActiveIndex { get; set; }

        [Newtonsoft.Json.JsonProperty("nextIndex")]
        public SearchIndexInfo NextIndex { get; set; }

        /// <summary>
        /// Keep this key exactly as written. Changing it would stop existing JSON from filling
        /// PreviousIndex.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("previosIndex")]
        public SearchIndexInfo PreviousIndex { get; set; }

        [Newtonsoft.Json.JsonProperty("searchDisabled")]
        public bool SearchDisabled { get; set; }
    }

    public static class SearchIndexStatusUtil
    {
        /// <summary>
        /// Sets the next Id, that will go in production, if the schema will became newer than the current one
        /// </summary>
        /// <param name="indexStatus"></param>
        /// <param name="searchEngine"></param>
        /// <param name="force">Overrides the normal policy and forces the schema change to take place</param>
        /// <returns>if the next schema version changed</returns>
        public static bool SetNextIndex(SearchIndexStatus indexStatus, IAssetSearchEngine searchEngine, bool force = false)
        {
            if (indexStatus == null)
            {
                throw new ArgumentNullException("indexStatus");
            }
            if (searchEngine == null)
            {
                throw new ArgumentNullException("searchEngine");
            }
            var schemaVersion = searchEngine.GetSchemaVersion();
            // Without force, an existing next index at or above the engine's schema version is
            // kept.
            if (!force && indexStatus.NextIndex != null && indexStatus.NextIndex.Version >= schemaVersion)
            {
                return false;
            }
            // The new id is one above the highest known id. For example, previous 3, active 4 and
            // no next give 5.
            var id = 0;
            if (indexStatus.PreviousIndex != null)
            {
                id = Math.Max(id, indexStatus.PreviousIndex.Id);
            }
            if (indexStatus.ActiveIndex != null)
            {
                id = Math.Max(id, indexStatus.ActiveIndex.Id);
            }
            if (indexStatus.NextIndex != null)
            {
                id = Math.Max(id, indexStatus.NextIndex.Id);
            }
            id++;
            var nextIndex = new SearchIndexInfo(id, schemaVersion);

            // The engine config is updated before the status. If that call throws, NextIndex stays
            // unchanged.
            searchEngine.UpdateIndexInfoConfig(nextIndex);

            indexStatus.NextIndex = nextIndex;

            return true;
        }
    }
}
