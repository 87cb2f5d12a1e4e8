/*
 * Exposes the file list job, registered with an empty description, to the scheduler; Execute
 * forwards to the shared base routine and returns its message.
 */
using EPiServer.PlugIn;
using log4net;
using ImageStoreNET.Scheduler;

namespace QuasaRo.EPiServer6.Scheduler{
    [ScheduledPlugIn(DisplayName = "QuasaRo_FileListJob", Description = "", LanguagePath = "/ImageStoreEPi/Scheduler/QuasaRo_FileListJob")]
    public class FileListJob{
        #region Methods

        public static string Execute(){
            return FileListJobBase.Execute();
        }

        #endregion // Methods
    }
}
