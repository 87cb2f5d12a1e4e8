using System;
using System.Data.Entity.Infrastructure;
using System.Linq;
using QuasaRo.Core.Common.Exceptions;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Common.Lib;
using QuasaRo.Core.Lib;
using QuasaRo.Core.Transactions;

namespace QuasaRo.Core.Storage.SmallMediaStorage
{
    /// <summary>
    /// Entity Framework repository. Each call opens its own context, which joins the ambient
    /// CoreTransaction when there is one.
    /// </summary>
    public class SmallMediaRepository : RepositoryBase, ISmallMediaRepository
    {
        public void Create(SmallMediaContent data)
        {
            try
            {
                using ( var context = CreateContext() )
                {
                    context.SmallMediaContents.Add( data );
                    TrySaveContextChanges( context );
                }
            }
            catch ( DbUpdateException e )
            {
                // SQL error 2627 is a unique key violation. When it names PK_SmallMediaContents,
                // the id already exists and is reported as ItemAlreadyCreatedException.
                var error = e.FindSqlError( SqlServerErrorNumbers.ConstraintViolation );
                if ( error?.Message != null && error.Message.Contains( "PK_SmallMediaContents" ) )
                    throw new ItemAlreadyCreatedException( "Cannot create SmallMediaContent with id " + data.MediaContentReferenceId + ". This SmallMediaContent already exists", e );

                // Any other update failure is logged and rethrown unchanged.
                ParseAndLogException( "Unable to Create SmallMediaContent", e );
                throw;
            }
            catch ( Exception ex )
            {
                ParseAndLogException( "Unable to Create SmallMediaContent", ex );
                throw;
            }
        }

        public void CreateOrUpdate(SmallMediaContent data)
        {
            try
            {
                using (var context = CreateContext())
                {
                    // The existing row is removed and the new one added, and both are written in
                    // the same SaveChanges. This replaces the whole row instead of copying fields
                    // onto it.
                    var existing = context.SmallMediaContents.FirstOrDefault(c => c.MediaContentReferenceId == data.MediaContentReferenceId);
                    if (existing != null)
                        context.SmallMediaContents.Remove(existing);
                    context.SmallMediaContents.Add(data);
                    TrySaveContextChanges(context);
                }
            }
            catch (Exception ex)
            {
                ParseAndLogException("Unable to Create SmallMediaContent", ex);
                throw;
            }
        }

        public void Delete( string mediaContentReferenceId )
        {
            using ( var context = CreateContext() )
            {
                var content = context.SmallMediaContents.Find( mediaContentReferenceId );
                // Deleting an id that does not exist does nothing.
                if ( content == null )
                    return;
                context.SmallMediaContents.Remove( content );
                TrySaveContextChanges( context );
            }
        }

        public virtual SmallMediaContent Read( string mediaContentReferenceId )
        {
            using ( var context = CreateContext() )
            {
                var content = context.SmallMediaContents.Find( mediaContentReferenceId );
                // Read never returns null; an unknown id throws ContentNotFoundException.
                if ( content == null )
                    throw new ContentNotFoundException( mediaContentReferenceId );

                return content;
            }
        }

        protected internal SmallMediaStorageContext CreateContext()
        {
            return SmallMediaStorageContext.CreateContext();
        }

        protected internal void TrySaveContextChanges( SmallMediaStorageContext context )
        {
            // There are at most 3 SaveChanges attempts. Only a deadlock (1205) or a
            // DbUpdateConcurrencyException is retried; every other error is rethrown on the first
            // failure.
            var keepTrying = false;
            var maxTry = 3;
            do
            {
                maxTry--;
                try
                {
                    context.SaveChanges();
                    keepTrying = false;
                }
                catch ( DbUpdateException e )
                {
                    keepTrying = false;

                    Log.Debug( "TrySaveChanges failed. " + e.Message, e );
                    if (e.FindSqlError( SqlServerErrorNumbers.Deadlock ) != null)
                        // Ex 1205: Deadlock victim. Rerun the transaction
                        keepTrying = true;
                    // only certain type of errors warrant a retry
                    else if (e is DbUpdateConcurrencyException)
                        // Ex 3960: Snapshot isolation transaction failed in database %.*ls because the object accessed by the statement has been modified by a different transaction since the start of this transaction.
                        keepTrying = true;

                    // maxTry is decremented before each attempt, so after the third failure it is
                    // 0 and the error propagates.
                    if (!keepTrying || maxTry <= 0)
                        throw;

                    // Before retrying, each failed entry is brought back in line with the database
                    // so the next SaveChanges works against current rows.
                    foreach (DbEntityEntry entry in e.Entries)
                    {
                        switch (entry.State)
                        {
                            case System.Data.Entity.EntityState.Deleted:
                                entry.Reload();
                                // the delete should be executed. It seems like SQL is returning wrong number 
                                // as the number of deleted rows
                                entry.State = System.Data.Entity.EntityState.Deleted;
                                break;
                            case System.Data.Entity.EntityState.Modified:
                                // the entity has been modified by another transaction. reload it from database and reapply the changes
                                var oldValue = entry.CurrentValues.Clone();
                                entry.Reload();
                                if (entry.State == System.Data.Entity.EntityState.Added)
                                    // this entity was deleted by another thread before our transaction started and now 
                                    // has been modified by this thread to be re-added. We must re-add it. Set to EntityState.Added is not working
                                    context.Set( System.Data.Entity.Core.Objects.ObjectContext.GetObjectType( entry.Entity.GetType() ) ).Add( entry.Entity );
                                else
                                    entry.CurrentValues.SetValues( oldValue );
                                break;
                            case System.Data.Entity.EntityState.Added:
                                // since this repository is typically used as a cache, the situation can appear where a duplicate record is being added
                                // since the cache is assured to be correct, the added data is simply ignored
                                Log.Debug("Added data is not modified");
                                break;
                            default:
                                // In any other state, the entity is reloaded from the database and
                                // no local change is kept.
                                Log.Debug("################ Entity.State = " + entry.State);
                                entry.Reload();
                                break;
                        }
                    }
                }
            }
            while (keepTrying);
        }
    }
}
