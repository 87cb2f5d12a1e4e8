/*
 * Provides generic create, read, update and delete over an Entity Framework DbSet. Every method
 * opens its own context through CreateContext and disposes it before returning, so returned
 * entities are no longer tracked by any live context. The synchronous Create and Update overloads,
 * and the key-based updates, send exceptions through HandleError. HandleError lets an optional
 * handler swallow an error and turns entity validation failures into a QuasaRoCoreException
 * listing each failed property.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Validation;
using System.Linq;
using System.Threading.Tasks;
using QuasaRo.Common.Data;
using System.Data.Entity.Infrastructure;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal abstract class CrudRepositoryBase<T, TKey> : IvRepositoryBase, ICrudRepository<T, TKey> where T : class, IItem<TKey>
    {
        public virtual void Create(T item)
        {
            // A null handler means every error gets HandleError's default treatment.
            Create(item, null);
        }

        /// <summary>
        /// This async create has no try block, so its exceptions reach the caller unchanged.
        /// </summary>
        public virtual async Task CreateAsync(T item)
        {
            using (var ctx = CreateContext())
            {
                ctx.Set<T>().Add(item);
                await ctx.SaveChangesAsync();
            }
        }

        protected void Create(T item, Func<Exception, bool> errorHandler)
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    ctx.Set<T>().Add(item);
                    ctx.SaveChanges();
                }
            }
            catch (Exception e)
            {
                HandleError("Create", e, errorHandler);
            }
        }

        public virtual void Update(T item)
        {
            Update(item, null);
        }

        protected void Update(T item, Func<Exception, bool> errorHandler)
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    // Attaching and then marking the entity Modified makes SaveChanges write all
                    // mapped columns without first loading the row.
                    ctx.Set<T>().Attach(item);
                    ctx.Entry(item).State = EntityState.Modified;
                    ctx.SaveChanges();
                }
            }
            catch (Exception e)
            {
                HandleError("Update", e, errorHandler);
            }
        }

        /// <summary>
        /// Loads the row by key and lets updateAction change it. The action returns whether to
        /// save, so false leaves the database untouched while the loaded item is still returned. A
        /// missing key passes null to the action.
        /// </summary>
        public virtual T Update(TKey id, Func<T, bool> updateAction)
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    var item = ctx.Set<T>().Find(id);
                    if (updateAction(item))
                    {
                        ctx.SaveChanges();
                    }
                    return item;
                }
            }
            catch (Exception e)
            {
                HandleError("Update", e, null);
            }
            return null;
        }

        public virtual async Task<T> UpdateAsync(TKey id, Func<T, bool> updateAction)
        {
            try
            {
                using (var ctx = CreateContext())
                {
                    // The same flow as the synchronous key-based update, but the load and the save
                    // are awaited.
                    var item = await ctx.Set<T>().FindAsync(id);
                    if (updateAction(item))
                    {
                        await ctx.SaveChangesAsync();
                    }
                    return item;
                }
            }
            catch (Exception e)
            {
                HandleError("Update", e, null);
            }
            return null;
        }

        public virtual async Task UpdateAsync(T item)
        {
            try
            {
                using (IVContext ctx = CreateContext())
                {
                    ctx.Set<T>().Attach(item);
                    ctx.Entry(item).State = EntityState.Modified;
                    await ctx.SaveChangesAsync();
                }
            }
            catch (Exception e)
            {
                HandleError("Update", e, null);
            }
        }

        protected void HandleError(string operationName, Exception e, Func<Exception, bool> errorHandler)
        {
            // A handler that returns true consumes the exception, and the calling operation
            // returns as if it had succeeded.
            if (errorHandler != null && errorHandler(e))
                return;
            var validationException = e as DbEntityValidationException;
            if (!(e is DbEntityValidationException))
                throw e;

            // Keeps only invalid entries and makes one line per failed property, in the form
            // "Type:<entity type>,Property:<name>, <message>".
            var entityValidationErrors = validationException.EntityValidationErrors
                .Where(x => !x.IsValid)
                .SelectMany(
                    x =>
                    {
                        var entity = x.Entry.Entity;
                        return x.ValidationErrors.Select(v => "Type:" + entity.GetType().Name + ",Property:" + v.PropertyName + ", " + v.ErrorMessage);
                    });

            // The original exception is kept as the inner exception. The message joins the
            // operation name, the original message and each validation line on its own line.
            throw new QuasaRoCoreException(
                "Error " + operationName + " item. " +
                e.Message + Environment.NewLine +
                entityValidationErrors.Aggregate((a, b) => a + Environment.NewLine + b)
                , e);
        }

        public virtual T GetById(TKey id)
        {
            using (var ctx = CreateContext())
            {
                return ctx.Set<T>().Find(id);
            }
        }

        public virtual async Task<T> GetByIdAsync(TKey id)
        {
            using (IVContext ctx = CreateContext())
            {
                return await ctx.Set<T>().FindAsync(id);
            }
        }

        /// <summary>
        /// Returns false without saving when no row has the key.
        /// </summary>
        public virtual bool Delete(TKey id)
        {
            using (var ctx = CreateContext())
            {
                var set = ctx.Set<T>();
                var item = set.Find(id);
                if (item == null)
                    return false;
                set.Remove(item);
                ctx.SaveChanges();
                return true;
            }
        }

        public virtual async Task<bool> DeleteAsync(TKey id)
        {
            using (IVContext ctx = CreateContext())
            {
                var set = ctx.Set<T>();
                var item = await set.FindAsync(id);
                if (item == null)
                    return false;
                set.Remove(item);
                await ctx.SaveChangesAsync();
                return true;
            }
        }

        /// <summary>
        /// Loads every row, marks each one removed, and deletes them all in a single SaveChanges.
        /// </summary>
        public virtual void DeleteAll()
        {
            using (var ctx = CreateContext())
            {
                var set = ctx.Set<T>();
                foreach (var item in set.ToList())
                {
                    set.Remove(item);
                }
                ctx.SaveChanges();
            }
        }

        public virtual async Task DeleteAllAsync()
        {
            using (IVContext ctx = CreateContext())
            {
                var set = ctx.Set<T>();
                // The set itself is passed to RemoveRange and enumerated as a query, so every row
                // is loaded before being marked for removal.
                set.RemoveRange(set);
                await ctx.SaveChangesAsync();
            }
        }

        public virtual List<T> GetAll()
        {
            using (var ctx = CreateContext())
            {
                return ctx.Set<T>().ToList();
            }
        }

        public virtual async Task<List<T>> GetAllAsync()
        {
            using (IVContext ctx = CreateContext())
            {
                return await ctx.Set<T>().ToListAsync();
            }
        }
    }
}
