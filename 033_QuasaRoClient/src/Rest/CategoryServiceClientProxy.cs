/*
 * Client-side ICategoryService. Each method calls the inherited Post with the interface member's
 * name and one argument, and returns Post's typed result where the interface declares one.
 */
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using System.Collections.Generic;


namespace QuasaRo.Client.Rest
{
    class CategoryServiceClientProxy : ServiceClientProxyBase, ICategoryService
    {
        public CategoryServiceClientProxy(QuasaRoClientOptions options, IAuthTokenUtil authUtil) : base(options, authUtil)
        {
        }


        /// <summary>
        /// GetCategories takes no input, so null is sent as the payload.
        /// </summary>
        public IList<Category> GetCategories()
        => Post<IList<Category>>(nameof(ICategoryService.GetCategories), null);

        public IList<Category> Find(CategoryQuery q)
        => Post<IList<Category>>(nameof(ICategoryService.Find), q);

        public Category Save(Category category)
        => Post<Category>(nameof(ICategoryService.Save), category);

        public void Delete(int categoryId)
        => Post(nameof(ICategoryService.Delete), categoryId);
    }
}
