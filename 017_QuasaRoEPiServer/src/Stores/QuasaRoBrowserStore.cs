/*
 * REST store that pages through a QuasaRo media search for the browser widget. The item range
 * arrives through the request headers. It queries the current user's client with optional category
 * filtering, text search and newest-first order, then sends the range found back as a response
 * header. Client caching is switched off around the query under a static lock so that concurrent
 * requests restore the shared setting correctly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using QuasaRo.Client;
using QuasaRo.Client.Configuration;
using QuasaRo.Client.Query;
using QuasaRo.EPiServer.Stores;
using QuasaRo.Common.Data;
using EPiServer.Shell.Services.Rest;

namespace QuasaRo.EPiServer.Stores
{
    [RestStore("quasarobrowserstore")]
    public class QuasaRoBrowserStore : RestControllerBase
    {
        [ConvertExceptionToJson]
        [HttpGet]
        public JsonResult Get(string query, int[] categories, IvItemRange range)
        {
            // Range bounds are inclusive. When they are missing, the range defaults to items 0
            // through 24, which is 25 items.
            var start = range.Start ?? 0;
            var end = range.End ?? 24;

            var client = ClientFactory.GetCurrentUserClient();
            // For example, start 0 and end 24 give take 25. The query asks for one extra item so
            // the code can tell whether more exist.
            var take = (end - start) + 1;

            var originalQueryable = client.Query<SearchResultViewModel>();
            if (categories != null && categories.Length > 0)
            {
                // Only items whose categories contain every requested id are kept. A null or empty
                // array applies no filter.
                originalQueryable = originalQueryable.Where(x => x.Categories.ContainsAll(categories));
            }
            Log.Debug("Get " + query + " skip: " + start + " Take:" + take);
            List<SearchResultViewModel> resultList;
            lock (EnableClientCacheLock)
            {
                // The cache setting is global, so it is changed and restored only inside the lock.
                // The finally block restores it even when the query throws.
                var enableClientCacheOriginalValue = ClientConfigurationSection.Instance.EnableClientCache;
                try
                {
                    ClientConfigurationSection.Instance.EnableClientCache = false;
                    resultList = originalQueryable
                        .SearchFor(query)
                        .OrderByDescending(x => x.DateAdded)
                        .Skip(start)
                        .Take(take + 1)
                        .ToList();
                }
                finally
                {
                    ClientConfigurationSection.Instance.EnableClientCache = enableClientCacheOriginalValue;
                }
            }

            // This is the index of the last item fetched. With no results it becomes start - 1,
            // and the total equals start.
            int endFound = start + resultList.Count - 1;

            var totalFound = endFound + 1;
            var hasMore = resultList.Count > take;
            // Trace: take 25 and 26 items fetched means the extra one is dropped, end becomes 24
            // and total becomes 24 + 26 = 50. If only 10 items are fetched, end is 9 and total is
            // 10.
            if (hasMore)
            {
                resultList.Remove(resultList.Last());
                endFound--;
                totalFound = endFound + 26;
            }

            range.Start = start;
            range.Total = totalFound;
            range.End = endFound;
            range.AddHeaderTo(HttpContext.Response);

            Log.Debug(string.Format("Range: {0}-{1}/{2}", range.Start.GetValueOrDefault(), range.End.GetValueOrDefault(), range.Total.GetValueOrDefault()));

            return new JsonResult { Data = resultList, JsonRequestBehavior = JsonRequestBehavior.AllowGet };
        }
        static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(QuasaRoBrowserStore));
        /// <summary>
        /// Guards the process-wide EnableClientCache toggle in Get.
        /// </summary>
        static readonly object EnableClientCacheLock = new object();

    }
}
