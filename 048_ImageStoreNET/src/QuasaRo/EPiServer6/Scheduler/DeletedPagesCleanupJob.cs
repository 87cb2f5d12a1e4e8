using EP = EPiServer.DataAbstraction;
using PlugIn = EPiServer.PlugIn;
using CMS = ImageStoreNET.CMS;
using Classes = ImageStoreNET.Classes;
using Log = log4net;


namespace QuasaRo.EPiServer6.Scheduler
{
    /// <summary>
    /// &lt;summary&gt;
    /// Cleans up quasaro files after pages that reference this files have been deleted.
    /// &lt;br /&gt;&lt;br /&gt;
    /// This scheduled job is meant to run once but may be run more than once
    /// &lt;/summary&gt;
    /// &lt;returns&gt;Result message as string&lt;/returns&gt;
    /// </summary>
    [PlugIn.ScheduledPlugIn(DisplayName = "QuasaRo deleted pages cleanup", Description = "The delete page event did not fire correctly in older versions of quasaro. So old images where not deleted. This scheduled job corrects that. This job only needs to run once.")]
    internal class DeletedPagesCleanupJob
    {
        /// <summary>
        /// Execute this instance.
        /// </summary>
        public static string Execute()
        {
            // EPiServer runs this static method for the scheduled plug-in and shows the returned
            // string as the result message. The work itself lives in the shared base job, and
            // running it again is allowed.
            return ImageStoreNET.Scheduler.DeletedPagesCleanupJobBase.Execute();
        }
    }
}
