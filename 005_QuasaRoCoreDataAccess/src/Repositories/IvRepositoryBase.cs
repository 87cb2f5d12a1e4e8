/*
 * Base for repositories that share a repository factory. Sibling repositories are resolved lazily
 * on first use and kept for the life of the instance. CreateContext hands out a fresh IVContext on
 * each call. TrySaveContextChanges retries SaveChanges after a deadlock or a concurrency conflict,
 * first reconciling each failed entry with the database so the next attempt can succeed.
 */
using System.Data.Entity.Infrastructure;
using System.Diagnostics;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;
using QuasaRo.Core.Common.Logging;
using System;
using System.Data.Entity;
using System.Data.SqlClient;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Represents a base class for QuasaRo repositories.
    /// </summary>
    public abstract class IvRepositoryBase : RepositoryBase, IIvRepositoryBase
    {
        /// <summary>
        /// Filled on first property access. Replacing RepositoryFactory later does not affect
        /// repositories already resolved here.
        /// </summary>
        private IMediaContentRepository _mediaContentRepository;
        private IMediaConversionRepository _mediaConversionRepository;
        private ICategoryRepository _categoryRepository;
        private IMediaVersionRepository _mediaVersionRepository;
        private IAuditHistoryRepository _auditHistoryRepository;

        protected internal IMediaContentRepository MediaContentRepository
        {
            get { return _mediaContentRepository ?? (_mediaContentRepository = RepositoryFactory.GetRepository<IMediaContentRepository>()); }
        }

        protected IMediaConversionRepository MediaConversionRepository
        {
            get { return _mediaConversionRepository ?? (_mediaConversionRepository = RepositoryFactory.GetRepository<IMediaConversionRepository>()); }
        }

        protected ICategoryRepository CategoryRepository
        {
            get { return _categoryRepository ?? (_categoryRepository = RepositoryFactory.GetRepository<ICategoryRepository>()); }
        }

        protected IMediaVersionRepository MediaVersionRepository
        {
            get
            {
                return _mediaVersionRepository ??
                       (_mediaVersionRepository = RepositoryFactory.GetRepository<IMediaVersionRepository>());
            }
        }

        /// <summary>
        /// Used for each lazy resolution that has not happened yet.
        /// </summary>
        public IRepositoryFactory RepositoryFactory { get; set; }

        protected IAuditHistoryRepository AuditHistoryRepository
        {
            get
            {
                return _auditHistoryRepository ??
                    (_auditHistoryRepository = RepositoryFactory.GetRepository<IAuditHistoryRepository>());
            }
        }

        /// <summary>
        /// Without an explicit factory, a StructureMapRepositoryFactory is used.
        /// </summary>
        protected IvRepositoryBase() : this(new StructureMapRepositoryFactory())
        {
        }

        protected IvRepositoryBase(IRepositoryFactory repositoryFactory)
        {
            RepositoryFactory = repositoryFactory;
        }

        /// <summary>
        /// Returns a new context each time. The caller owns it and must dispose it.
        /// </summary>
        public IVContext CreateContext()
        {
            return IVContext.CreateContext();
        }

        protected internal void TrySaveContextChanges(IVContext context)
        {
            bool needsRetry;
            // Allows at most three SaveChanges attempts. The counter drops before each try, to 2,
            // then 1, then 0, and a failure at 0 is rethrown.
            var retryCount = 3;
            do
            {
                retryCount--;
                try
                {
                    context.SaveChanges();
                    needsRetry = false;
                }
                catch (DbUpdateException db)
                {
                    // Only a SQL deadlock or a concurrency exception is retried. Any other update
                    // error is rethrown on the first failure.
                    needsRetry = false;

                    Log.Debug(String.Format("TrySaveChanges failed. {0} attempts remains...", retryCount)); 
                    if (db.FindSqlError(SqlServerErrorNumbers.Deadlock) != null)
                        needsRetry = true;
                    else if (db is DbUpdateConcurrencyException)
                        needsRetry = true;

                    if (!needsRetry || retryCount <= 0) throw;

                    // Only the entries reported by the exception are reconciled before the next
                    // attempt.
                    foreach (var entry in db.Entries)
                    {
                        var originalState = entry.State;

                        switch (originalState)
                        {
                            // Reload then, if the row still exists, re-mark Deleted so the next
                            // attempt still issues the delete against the refreshed state.
                            case EntityState.Deleted:
                                {
                                    //delete operation was overriden by other transaction, it's already deleted, just synchronize memory state
                                    entry.Reload();
                                    // If the row is already gone, Reload detaches the entry, and
                                    // the entry drops out of the retry.
                                    if (entry.State != EntityState.Detached)
                                        entry.State = EntityState.Deleted;
                                    break;
                                }
                            case EntityState.Modified:
                                {
                                    // Reload overwrites the current values with database values,
                                    // so the pending edits are cloned first and applied again
                                    // afterwards. The entry then stays Modified against the fresh
                                    // original values.
                                    var currentValues = entry.CurrentValues.Clone();
                                    entry.Reload();

                                    if (entry.State == EntityState.Detached)
                                    {
                                        // i.e. the same or a concurrent transaction removed/deleted the item
                                        var set = context.Set(System.Data.Entity.Core.Objects.ObjectContext.GetObjectType(entry.Entity.GetType()));
                                        // GetObjectType maps a proxy type to its entity type so
                                        // the right set is found. Adding the entity makes the
                                        // retry insert it again.
                                        set.Add(entry.Entity);
                                    }
                                    else
                                    {
                                        // the item is not deleted. Set new values
                                        entry.CurrentValues.SetValues(currentValues);
                                    }

                                    break;
                                }
                            // Added entries are left as they are, so the insert is simply
                            // attempted again.
                            case EntityState.Added:
                                {
                                    Log.Debug("Added data is not modified");
                                    break;
                                }
                            default:
                                {
                                    Log.Debug("################ Entity.State = " + entry.State);
                                    // Any other state is refreshed from the database before the
                                    // retry.
                                    entry.Reload();
                                    break;
                                }
                        }
                    }
                }
                
            } while (needsRetry);
        }
    }
}
