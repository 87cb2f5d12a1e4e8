using System;
using EPiServer.DataAbstraction;

namespace QuasaRo.EPiServer6
{
    /// <seealso cref="ImageStoreNET.CMS.EPiServerInterfaces.IScheduledJob"/>
    public class ScheduledJobImpl : ImageStoreNET.CMS.EPiServerInterfaces.IScheduledJob
    {
        /// <summary>
        /// Gets the job id.
        /// &lt;br/&gt; 
        /// Obtained from the ScheduledItem table of EPiServer
        /// </summary>
        /// <param name="method">The method.</param>
        /// <param name="typeName">Name of the type.</param>
        /// <param name="assemblyName">Name of the assembly.</param>
        public Guid GetJobId(string method, string typeName, string assemblyName)
        {

            ScheduledJob scheduledJob = ScheduledJob.Load(method, typeName, assemblyName);
            // Guid.Empty means no job is registered for this method, type and assembly, so callers
            // must check for it before using the ID.
            if (null != scheduledJob)
            {
                return scheduledJob.ID;
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Nexts the execution.
        /// </summary>
        /// <param name="ID">The ID.</param>
        public DateTime NextExecution(Guid ID)
        {
            // Returns the stored next run time for the job with this ID.
            ScheduledJob scheduledJob = ScheduledJob.Load(ID);
            return scheduledJob.NextExecution;		
        }
    }
}
