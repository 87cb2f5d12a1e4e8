/*
 * Serves a public, paged photo gallery for one vault found by name, and returns 404 unless that
 * vault exists and is marked public. The SDK client gets a fixed publish identifier before any
 * query. The vault and one page of its gallery items are then fetched, hidden items are dropped,
 * and the rest are laid out as an image flow. The first few visible items also supply Open Graph
 * image tags. GetPageUrl builds the pager links from the current request.
 */
using QuasaRo.Client;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Core.Common.Client;
using QuasaRo.UI.Mvc.Models;
using QuasaRo.UI.Mvc.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using ClientFactory = QuasaRo.Core.Common.Client.ClientFactory;

namespace QuasaRo.UI.Mvc.Controllers
{
    public class GalleryController : ControllerBase
    {
        private const string QuasaroPublicvaultgallery = "QuasaRo_PublicVaultGallery";

        [OutputCache(Duration = 100, VaryByParam = "id;page;pageSize")]
        public ActionResult Vault(string id, int page = 0, int pageSize = 50)
        {
            // Clamps so the page is never negative and a page holds at least 10 items: page=-3,
            // pageSize=5 becomes page 0, pageSize 10.
            page = Math.Max(0, page);
            pageSize = Math.Max(10, pageSize);

            QuasaRo.Client.Client iv = ClientFactory.GetSdkClient();
            iv.PublishIdentifier = QuasaroPublicvaultgallery; //Hardcoded special publish identifier for public vault gallery with signed urls!

            Vault vault = iv.Query<Vault>().Where(v => v.Name == id).SingleOrDefault();

            if (vault == null || !vault.Settings.IsPublic)
                return new HttpNotFoundResult();

            VaultPublicGalleryModel model = new VaultPublicGalleryModel();

            model.MetaList = new List<Meta>
            {
                new Meta("og:title", vault.Name + " | QuasaRo"),
                new Meta("og:url", Url.Action("Vault", new { id })),
                new Meta("og:type", "image")
            };

            model.Width = 1200;
            model.Page = page;
            model.PageSize = pageSize;
            // One extra row is fetched to detect a next page: page 2, pageSize 50 skips 100 rows
            // and takes up to 51, and getting 51 sets HasMorePages.
            var queryResult = iv.Query<GalleryItem>()
                                .Where(m => m.VaultId == vault.Id)
                                .Skip(pageSize * page).Take(pageSize + 1).ToList();
            model.HasMorePages = queryResult.Count > pageSize;
            // Hidden items are removed after paging, so a page can show fewer than pageSize items.
            List<GalleryItem> thumbnails = queryResult.Take(pageSize).Where(g => !g.Hidden).ToList();

            model.ImageFlow = PhotoFlowUtil.CreateImageFlow(thumbnails, model.Width, 8);

            // Adds at most three og:image tags, taken only from visible thumbnails that have both
            // MediaConversions and an OgThumbnail.
            foreach (GalleryItem thumbnail in thumbnails.Take(3))
            {
                if (thumbnail.MediaConversions != null && thumbnail.OgThumbnail != null)
                {
                    Meta meta = new Meta("og:image", thumbnail.OgThumbnail.Url);
                    model.MetaList.Add(meta);
                }
            }
            model.Vault =  vault;

            return View(model);
        }

        /// <summary>
        /// Keeps every existing query parameter and replaces only page: on
        /// /x?page=1&amp;pageSize=20, GetPageUrl(2) gives /x?page=2&amp;pageSize=20. It reads the
        /// current HTTP request, so it works only while a request is being handled.
        /// </summary>
        public static string GetPageUrl(int page)
        {
            var url = System.Web.HttpContext.Current.Request.Url;
            var queryString = System.Web.HttpUtility.ParseQueryString(url.Query);

            queryString.Set("page", page.ToString());

            return url.AbsolutePath + "?" + queryString;
        }
    }
}
