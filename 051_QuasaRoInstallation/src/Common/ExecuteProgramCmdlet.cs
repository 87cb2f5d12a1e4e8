/*
 * PowerShell cmdlet Execute-Program. It starts an executable without a window, gathers everything
 * written to standard output and standard error into one text, and waits for the program to exit.
 * It then writes either that text or the exit code to the pipeline. The Silent switch suppresses
 * both the result and any error record.
 */
using System;
using System.Diagnostics;
using System.Management.Automation;
using System.Text;
using EPiServer.Install.Common.Cmdlets;

namespace QuasaRo.Installation.Common
{
    [Cmdlet("Execute", "Program", SupportsShouldProcess = true)]
    [OutputType(typeof(object))]
    public class ExecuteProgramCmdlet : InstallationCmdlet
    {
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public string Executeable { get; set; }

        [Parameter(ValueFromPipeline = true)]
        public string Arguments { get; set; }

        [Parameter(ValueFromPipeline = true)]
        public string WorkingDirectory { get; set; }

        private bool _silent;
        private bool _exitCodeOutput;

        [Parameter(ValueFromPipeline = true)]
        public SwitchParameter Silent
        {
            get { return _silent; }
            set { _silent = value; }
        }

        [Parameter(ValueFromPipeline = true)]
        public SwitchParameter ExitCodeOutput
        {
            get { return _exitCodeOutput; }
            set { _exitCodeOutput = value; }
        }

        protected override void ProcessRecord()
        {
            if (CommandRuntime != null && !ShouldProcess(Executeable, "Execute program"))
                return;
            try
            {
                var startInfo = new ProcessStartInfo(Executeable, Arguments)
                                    {
                                        CreateNoWindow = true,
                                        WindowStyle = ProcessWindowStyle.Hidden,
                                        UseShellExecute = false,
                                        RedirectStandardError = true,
                                        RedirectStandardOutput = true,
                                        WorkingDirectory = WorkingDirectory
                                    };

                var p = new Process {StartInfo = startInfo, EnableRaisingEvents = true};

                var outputBuilder = new StringBuilder();

                // The two streams are read asynchronously, and their events can arrive on
                // different threads, so appends to the shared builder are locked. Lines from both
                // streams are interleaved in arrival order. The null Data at the end of each
                // stream appends an empty line.
                p.ErrorDataReceived += (sender, args) => { lock (outputBuilder) { outputBuilder.AppendLine(args.Data); } };
                p.OutputDataReceived += (sender, args) => { lock (outputBuilder) { outputBuilder.AppendLine(args.Data); } };
                p.Start();

                // Reading starts after Start and before the wait, so a program that fills a
                // redirected pipe cannot block on it.
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // The parameterless WaitForExit also waits for the asynchronous readers to reach
                // the end of their streams, so the builder is complete before it is read.
                p.WaitForExit();
                p.CancelErrorRead();
                p.CancelOutputRead();

                if (!Silent)
                {
                    if (ExitCodeOutput)
                    {
                        // A non-zero exit code is not treated as an error here; callers must check
                        // it using -ExitCodeOutput.
                        WriteObject(p.ExitCode);
                    }
                    else
                    {
                        WriteObject(outputBuilder.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // With Silent set, a failure to start the program is swallowed and nothing is
                // written.
                if (!Silent)
                {
                    WriteError(new ErrorRecord(ex, "001", ErrorCategory.InvalidOperation, Executeable));
                }
            }
        }
    }
}
