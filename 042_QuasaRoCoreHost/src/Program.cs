/*
 * Entry point of the host process. It first installs process-wide exception logging, then runs
 * QuasaRoHostService in one of two modes. As a Windows service, it runs under the service control
 * manager. With the console switch, it runs as a console process that stops on Enter or Ctrl+C.
 * RunInConsole carries the console switch attribute, and Execute picks the mode from it.
 */
using System;
using System.Runtime.ExceptionServices;
using System.ServiceProcess;
using System.Threading;
using QuasaRo.Common.Lib.Configuration.CommandLine;
using QuasaRo.Common.Lib.Logging;
using QuasaRo.Common.Lib.Logging.Log4Net;
using StructureMap;

namespace QuasaRo.Core.Host
{
    class Program : CommandLineParametersBase
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Program));
        [CommandLineSwitch("console", "Runs in console mode")]
        public static bool RunInConsole { get; set; }

        /// <summary>
        /// Executes this instance.
        /// </summary>
        /// <returns>returns the int value which is used as an envirnoment variable, or -1 if no value was specified</returns>
        public override int Execute()
        {
            // Set before any service is created, so all host logging goes through log4net.
            LogManager.SystemLogManager = new Log4NetLogManager();
            if (RunInConsole)
            {
                RunConsoleService();
            }
            else
            {
                RunWindowsService();
            }
            return 0;
        }

        private static void RunConsoleService()
        {
            var hostService = new QuasaRoHostService();
            hostService.ConsoleStart();
            Console.WriteLine("Started host " + hostService.GetType().FullName + ". Press Enter or Ctrl+C to stop.");
            var stop = new ManualResetEvent(false);
            // Setting Cancel to true keeps Ctrl+C from ending the process, so ConsoleStop still
            // runs after the wait.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            // A background thread, so a pending ReadLine does not keep the process alive after
            // Ctrl+C. ReadLine returns null when input is closed; in that case only Ctrl+C stops
            // the host.
            new Thread(() => { if (Console.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
            stop.WaitOne();
            hostService.ConsoleStop();
        }

        private static void RunWindowsService()
        {
            var servicesToRun = new ServiceBase[] 
			    { 
				    new QuasaRoHostService()
			    };
            // Blocks while the service runs under the service control manager.
            ServiceBase.Run(servicesToRun);
            Log.Info(string.Format("Service is running in {0} mode.", IntPtr.Size == 8 ? "64bit" : "32bit"));
        }

        static int Main()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;
            // Logs every thrown exception at debug level, including ones that are caught later.
            AppDomain.CurrentDomain.FirstChanceException += CurrentDomainFirstChanceException;
            new Program().Execute();
            return 0;
        }


        static void CurrentDomainFirstChanceException(object sender, FirstChanceExceptionEventArgs e)
        {
            Log.Debug("FirstChance Exception", e.Exception);
        }

        static void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Log.Error("Unhandled exception. Terminating: " + e.IsTerminating, e.ExceptionObject as Exception);
        }
    }
}
