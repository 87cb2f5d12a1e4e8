/*
 * REST store that searches media items with the current user's client, newest first. It can limit
 * results to items carrying every given category, and returns one page as JSON with a range header
 * built from ItemRange.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using EPiServer.Shell.Services.Rest;
using QuasaRo.Client;
using QuasaRo.Client.Descriptors.Effects;
using QuasaRo.Client.Query;
using QuasaRo.Common.Data;

namespace QuasaRo.EPiServer.Stores
{
    [RestStore("quasarobrowserstore")]
    public class QuasaRoBrowserStore : RestControllerBase
    {
        [HttpGet]
        public JsonResult Get(string query, int[] categories, ItemRange range)
        {
            var client = ClientFactory.GetCurrentUserClient();
            // Range ends are inclusive: Start 0 and End 24 give a page of 25.
            var pageSize = range.End + 1 - range.Start;

            var searchable = client.Query<SearchResultViewModel>();

            if (categories != null && categories.Length > 0)
            {
                searchable = searchable.Where(x => x.Categories.ContainsAll(categories));
            }

            var filteredResult = searchable
                .SearchFor(query)
                .OrderByDescending(x => x.DateAdded)
                .Skip(range.Start)
                .Take(pageSize + 1);

            var list = filteredResult.ToList();

            // One item beyond the page is fetched to tell whether more results exist, and that
            // extra item is dropped from the response.
            var hasMoreResults = list.Count > pageSize;
            var first = range.Start;
            var last = first + list.Count - 1;
            var total = last + 1;

            // For Start 0 and End 24 with 26 items fetched, the extra one is dropped, last becomes
            // 24 and total is 26 plus 24, or 50. With 10 fetched, last is 9 and total is 10. With
            // none, last is Start minus 1 and total equals Start.
            if (hasMoreResults)
            {
                list.Remove(list.Last());
                last--;
                total += 24;
            }

            range.Total = total;
            range.End = last;
            range.AddHeaderTo(HttpContext.Response);

            return new JsonResult()
            {
                Data = list,
                JsonRequestBehavior = JsonRequestBehavior.AllowGet
            };
        }
    }

    /// <summary>
    /// Shape each search hit is read into: the media item, a thumbnail marked with a 70 by 70
    /// ScaleToFill resize effect, and the original media, under fixed JSON names.
    /// </summary>
    public class SearchResultViewModel : MediaItem
    {
        [Newtonsoft.Json.JsonProperty("Thumbnail")]
        [ResizeEffect(1, Width = 70, Height = 70, ResizeMode = ResizeMode.ScaleToFill)]
        public Thumbnail Thumbnail { get; set; }

        [Newtonsoft.Json.JsonProperty("OriginalItem")]
        public Media OriginalItem { get; set; }
    }
}
