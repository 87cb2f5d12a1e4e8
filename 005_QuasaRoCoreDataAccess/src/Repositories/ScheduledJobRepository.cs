/*
 * Persists scheduled job definitions and their last-run time, opening a new context for each call.
 * SetJobLastRunIfNotChanged works as a claim: the caller passes the job as it last read it.
 * LastRun is set to the current local time only if the stored LastRun still matches, so a caller
 * holding a stale value gets false. ScheduledJobExecuted stamps LastRun unconditionally on the
 * caller's object and saves it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Transactions;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Transactions;

namespace QuasaRo.Core.DataAccess.Repositories
{
    class ScheduledJobRepository : IvRepositoryBase, IScheduledJobRepository
    {
        public virtual IList<DbScheduledJob> GetAll()
        {
            using (var context = CreateContext())
            {
                return context.ScheduledJobs.ToList();
            }
        }

        public virtual void Register(DbScheduledJob job)
        {
            using (var context = CreateContext())
            {
                context.ScheduledJobs.Add(job);
                context.SaveChanges();
            }
        }

        public virtual bool SetJobLastRunIfNotChanged(DbScheduledJob job)
        {
            bool retVal;
            // Serializable isolation keeps the read and the write of LastRun in one transaction,
            // so two callers holding the same LastRun cannot both succeed.
            using (var ts = new CoreTransactionScope(TransactionScopeOption.Required, System.Data.IsolationLevel.Serializable))
            {
                using (var context = CreateContext())
                { 
                    var itemInStore = context.ScheduledJobs.Find(job.ScheduledJobId); // We cant use this.Read since we need same context for in this transaction
                    if (itemInStore == null) throw new QuasaRoCoreException("Cannot find scheduled job with id " + job.ScheduledJobId);

                    // This is an exact DateTime comparison, so any change since the caller's read
                    // makes the claim fail.
                    if (job.LastRun != itemInStore.LastRun)
                    {
                        retVal = false;
                    }
                    else
                    {
                        itemInStore.LastRun = DateTime.Now;
                        context.SaveChanges();
                        retVal = true;
                    }
                }
                // The scope is completed on both the true and false paths; without Complete the
                // update would be rolled back on dispose.
                ts.Complete();
            }
            return retVal;
        }

        public virtual void ScheduledJobExecuted(DbScheduledJob job)
        {
            using (var context = CreateContext())
            {
                job.LastRun = DateTime.Now;
                // The job passed in does not come from this new context, so it is attached before
                // being marked modified and saved.
                if (context.Entry(job).State == EntityState.Detached) context.ScheduledJobs.Attach(job);
                context.MarkUnchangedObjectAsModified(job);
                context.SaveChanges();
            }
        }

        public virtual DbScheduledJob Read(int scheduledJobId)
        {
            using (var context = CreateContext())
            {
                return context.ScheduledJobs.Find(scheduledJobId);
            }
        }
    }
}
