/*
 * Exposes a scheduled job that sends notifications when files are archived; Execute forwards to
 * the shared base routine and returns its result text.
 */
using EPiServer.PlugIn;
using ImageStoreNET.Scheduler;

namespace QuasaRo.EPiServer6.Scheduler{
    [ScheduledPlugIn(DisplayName = "QuasaRo_ArchiverNotificationJob", Description = "Send notifications when files are archived in QuasaRo", LanguagePath = "/ImageStoreEPi/Scheduler/QuasaRo_ArchiverNotificationJob")]
    internal class ArchiverNotificationJob {
        public static string Execute(){
            return ArchiverNotificationJobBase.Execute();
        }
    }
}
