/*
 * Keeps the category and vault lists in the ASP.NET application cache under fixed keys, loading
 * each through the owning controller when the cache has no entry. Because HttpRuntime.Cache is
 * process-wide, every ClientCache instance and every user share the same two entries. Setting a
 * property to null removes its entry, which forces the next read to reload.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using QuasaRo.Common.Data;
using QuasaRo.UI.Mvc.Configuration;
using QuasaRo.UI.Mvc.Controllers;

namespace QuasaRo.UI.Mvc.Models.Cache
{
    public class ClientCache
    {
        /// <summary>
        /// The prefix for any of the client cache.
        /// </summary>
        public const string Prefix = "CC:";

        /// <summary>
        /// The key name in the system cache for all categories.
        /// </summary>
        public const string AllCategoriesName = "CC:AllCategories";

        /// <summary>
        /// The key name in the system cache for all vaults.
        /// </summary>
        public const string AllVaultsName = "CC:AllVaults";

        private readonly System.Web.Caching.Cache _cache;
        private readonly ControllerBase _controller;

        public IList<Category> AllCategories
        {
            get
            {
                // A missing entry, or one stored with a different list type, yields null here and
                // triggers a reload.
                IList<Category> result = _cache[AllCategoriesName] as IList<Category>;

                // If not found in cache OR if cache is disabled in configuration
                if (result == null || UiConfigurationSection.Instance.DisableClientCache)
                {
                    // With client caching disabled the categories are fetched on every read, yet
                    // are still written back to the cache.
                    result = _controller.CategoryService.GetCategories();
                    this.AllCategories = result;
                }

                return result;
            }
            set
            {
                // Null is treated as a request to clear the entry rather than being stored.
                if (value == null)
                {
                    _cache.Remove(AllCategoriesName);
                    return;
                }

                _cache[AllCategoriesName] = value;
            }
        }

        public IList<Vault> AllVaults
        {
            get
            {
                IList<Vault> result = _cache[AllVaultsName] as IList<Vault>;

                // Unlike categories, vaults ignore the DisableClientCache setting and reload only
                // when the entry is absent.
                if (result == null)
                {
                    result = _controller.Client.Query<Vault>().ToList();
                    this.AllVaults = result;
                }

                return result;
            }
            set
            {
                if (value == null)
                {
                    _cache.Remove(AllVaultsName);
                    return;
                }

                _cache[AllVaultsName] = value;
            }
        }

        public ClientCache(ControllerBase controller)
        {
            if (controller == null)
                throw new System.ArgumentNullException("controller");

            _controller = controller;
            _cache = HttpRuntime.Cache;
        }
    }
}
