using System;
using System.IO;
using System.Threading;

namespace QuasaRo.Core.Lib.IO
{
    /// <summary>
    /// FileSystemWatcher that, when EnableRestart is set, starts watching again after an error
    /// (buffer overflow, lost network share), retrying every RestartTimeout until it succeeds.
    /// </summary>
    public class RestartableFileWatcher : FileSystemWatcher
    {
        private Timer _restartTimer;

        public RestartableFileWatcher()
        {
            Error += OnWatcherError;
        }

        public TimeSpan RestartTimeout { get; set; }

        public bool EnableRestart { get; set; }

        private void OnWatcherError(object sender, ErrorEventArgs e)
        {
            if (!EnableRestart)
                return;
            EnableRaisingEvents = false;
            _restartTimer?.Dispose();
            _restartTimer = new Timer(TryRestart, null, RestartTimeout, Timeout.InfiniteTimeSpan);
        }

        private void TryRestart(object state)
        {
            try
            {
                EnableRaisingEvents = true;
            }
            catch (Exception)
            {
                _restartTimer?.Change(RestartTimeout, Timeout.InfiniteTimeSpan);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _restartTimer?.Dispose();
                _restartTimer = null;
            }
            base.Dispose(disposing);
        }
    }
}
