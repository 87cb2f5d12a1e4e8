/*
 * Base that gives each GhostScript client its own executor, created in the constructor, and a
 * lazily cached Enabled flag.
 */
namespace QuasaRo.Core.PdfEpsPlugin
{
    using QuasaRo.Core.Common.Logging;

    public class GhostScriptWrapperBase
    {
        protected static readonly ILog Log = LogManager.GetLogger(typeof(GhostScriptWrapperBase));

        internal GhostScriptExecutor Executor;

        private object _enabled;

        public bool Enabled
        {
            get
            {
                // The installation check runs once per instance, and the boxed result is reused
                // afterwards.
                if (_enabled == null)
                    _enabled = GhostScriptInstallation.IsGhostScriptInstalled;

                return (bool?)_enabled ?? false;
            }
        }

        protected GhostScriptWrapperBase()
        {
            Executor = new GhostScriptExecutor();
        }
    }
}
