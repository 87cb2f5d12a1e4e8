/*
 * A scheduled job entry point for user and group synchronisation. Its Execute passes the call
 * straight to UserAndGroupSynchronizerJobBase.Execute and returns that method's status text
 * unchanged.
 */
using log4net;
using ImageStoreNET.Scheduler;

namespace QuasaRo.EPiServer6.Scheduler
{ 
    [EPiServer.PlugIn.ScheduledPlugIn(DisplayName = "QuasaRo_UserGroupSynchronization",
        Description = "Checks the QuasaRo system for referenses to users that has been removed",
        LanguagePath = "/ImageStoreEPi/Scheduler/QuasaRo_UserGroupSynchronization")]
    class UserAndGroupSynchronizerJob
    {
        /// <summary>
        /// Synchronize the set of users between EPi and QuasaRo
        /// </summary>
        /// <returns>A string of status messages from job execution</returns>
        public static string Execute()
        {
            // Any logging or error handling happens inside the base method.
            return UserAndGroupSynchronizerJobBase.Execute();
        }
    }
}
