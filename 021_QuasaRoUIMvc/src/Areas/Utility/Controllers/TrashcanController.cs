/*
 * Lists deleted media items, vaults and versions page by page for the trash can views. Each action
 * clamps its paging input and asks the matching service for one page.
 */
using System.Collections.Generic;
using System.Web.Mvc;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
  public class TrashcanViewModel<T>
  {
    public int Page { get; set; }
    public int PageSize { get; set; }
    public IList<T> Items { get; set; }

  }

  public class TrashcanController : UtilityController
  {
    public ActionResult MediaItems(int page =0, int pageSize =50)
    {
      // Negative pages become 0 and page sizes below 1 become 1, so the offset is never negative.
      if (page < 0)
      {
        page = 0;
      }
      if (pageSize < 1)
      {
        pageSize = 1;
      }

      // Skips page * pageSize items and asks for one more than a page, so the result alone shows
      // whether a further page exists; for example, page 2 with size 50 skips 100 and requests 51.
      var model = MediaService.GetDeletedMedia(page * pageSize, pageSize + 1);
      var vm = new TrashcanViewModel<MediaItem>() {Items = model, Page = page,PageSize = pageSize};
      return View(vm);
    }

    public ActionResult Vaults(int page = 0, int pageSize = 50)
    {
      if (page < 0)
      {
        page = 0;
      }
      if (pageSize < 1)
      {
        pageSize = 1;
      }

      IList<Vault> model = VaultService.GetDeletedVaults(page*pageSize, pageSize + 1);
      var vm = new TrashcanViewModel<Vault>() { Items = model, Page = page, PageSize = pageSize };
      return View(vm);
    }

    public ActionResult Versions(int page = 0, int pageSize = 50)
    {
      if (page < 0)
      {
        page = 0;
      }
      if (pageSize < 1)
      {
        pageSize = 1;
      }

      IList<MediaVersion> model = MediaVersionService.GetDeletedVersions(page * pageSize, pageSize + 1);
      var vm = new TrashcanViewModel<MediaVersion>() { Items = model, Page = page, PageSize = pageSize }; 
      return View(vm);
    }
  }
}
