/*
 * Feeds a cache status page with per-entry statistics, the statistics and micro-cache switches,
 * the live IObjectCache instance and a descriptive text.
 */
using QuasaRo.Common.Data.Caching;
using System.Collections.Generic;

namespace QuasaRo.UI.Mvc.Areas.Utility.Models
{
    public class CacheViewModel
    {
        public List<CacheStatCounter.CacheEntryStatistics> Statistics { get; set; }
        public bool CacheStatisticsEnabled { get; set; }
        public bool MicroCacheEnabled { get; set; }
        public IObjectCache CacheInstance { get; set; }
        public string CacheInfo { get; set; }
    }
}
