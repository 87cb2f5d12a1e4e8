/*
 * Declares storage for scheduled jobs: listing all, registering, reading by int id, marking a job
 * executed, and setting its last run with a bool outcome.
 */
using QuasaRo.Core.Common.DbEntities;
using System.Collections.Generic;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public interface IScheduledJobRepository:IIvRepositoryBase
    {
        IList<DbScheduledJob> GetAll();
        void Register(DbScheduledJob job);
        void ScheduledJobExecuted(DbScheduledJob job);
        bool SetJobLastRunIfNotChanged(DbScheduledJob job);
        DbScheduledJob Read(int scheduledJobId);
    }
}
