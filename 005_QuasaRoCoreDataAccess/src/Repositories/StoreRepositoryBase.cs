/*
 * Adds a Store method to CrudRepositoryBase that creates an item when its Id is 0 and updates it
 * otherwise. An optional error handler is passed through to Create or Update.
 */
using QuasaRo.Common.Data;
using System;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Linq.Expressions;
using QuasaRo.Common;

namespace QuasaRo.Core.DataAccess.Repositories
{
    abstract class StoreRepositoryBase<T> : CrudRepositoryBase<T, int>, IStoreRepository<T> where T : class, IItem<int>
    {
        public virtual void Store(T item)
        {
            Store(item, (Func<Exception, bool>) null);
        }

        protected void Store(T item, Func<Exception, bool> errorHandler)
        {
            if (item.Id == 0) Create(item, errorHandler);
            else Update(item, errorHandler);
        }
    }
}
