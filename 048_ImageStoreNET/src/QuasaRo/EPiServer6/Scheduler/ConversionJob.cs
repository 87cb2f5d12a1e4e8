/*
 * Exposes the image conversion job to the scheduler; Execute forwards to the shared base routine
 * and returns its result string.
 */
using EPiServer.PlugIn;
using ImageStoreNET.Scheduler;

namespace QuasaRo.EPiServer6.Scheduler{
    [ScheduledPlugIn(DisplayName = "QuasaRo_ConversionJob", Description = "Converts images to selected formats", LanguagePath="/ImageStoreEPi/Scheduler/QuasaRo_ConversionJob")]
    internal class ConversionJob {
        public static string Execute(){
            return ConversionJobBase.Execute();
        }
    }
}
