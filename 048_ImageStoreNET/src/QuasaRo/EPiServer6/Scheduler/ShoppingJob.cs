/*
 * A scheduled job entry point whose Execute hands all the work to ShoppingJobBase.Execute and
 * returns that method's status text unchanged.
 */
using ImageStoreNET.Scheduler;

namespace QuasaRo.EPiServer6.Scheduler
{
    [EPiServer.PlugIn.ScheduledPlugIn(DisplayName = "QuasaRo_ShoppingJob",
        Description = "Process orders made in the shopping part of Quasaro",
        LanguagePath = "/ImageStoreEPi/Scheduler/QuasaRo_ShoppingJob")]
    public class ShoppingJob
    {
        /// <summary>
        /// Sends out notifications for orders made in the Shopping part of QuasaRo
        /// </summary>
        /// <returns>A string of status messages from job execution</returns>
        public static string Execute()
        {
            // All processing and any error handling happen in the base method.
            return ShoppingJobBase.Execute();
        }
    }
}
