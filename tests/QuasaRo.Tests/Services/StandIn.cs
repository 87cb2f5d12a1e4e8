using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace QuasaRo.Tests.Services
{
    /// <summary>
    /// Starts one of the HTTP stand-ins in stubs/ (MailServer, ComputerVision, Translator) on a free port of 127.0.0.1
    /// (with the arguments given after the port) and stops it afterwards; builds it first when its dll is missing. The
    /// stubs folder is found above the test dll, or given by QUASARO_STUBS (for builds into another artifacts folder).
    /// </summary>
    public class StandIn : IDisposable
    {
        readonly Process _process;

        public string BaseUrl { get; }

        protected StandIn(string name, string arguments = null)
        {
            var stubs = Environment.GetEnvironmentVariable("QUASARO_STUBS");
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (string.IsNullOrEmpty(stubs) && dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", name, name + ".csproj"))) dir = dir.Parent;
            if (string.IsNullOrEmpty(stubs) && dir == null) throw new InvalidOperationException("stubs/" + name + " not found above " + AppDomain.CurrentDomain.BaseDirectory);
            var project = Path.Combine(string.IsNullOrEmpty(stubs) ? Path.Combine(dir.FullName, "stubs") : stubs, name);
            var dll = Path.Combine(project, "bin", "Release", "net10.0", name + ".dll");
            if (!File.Exists(dll))
                using (var build = Process.Start(new ProcessStartInfo("dotnet", "build \"" + project + "\" -c Release -nologo -v q -p:ArtifactsPath=") { UseShellExecute = false }))
                    build.WaitForExit();
            var start = new ProcessStartInfo("dotnet", "\"" + dll + "\" 0 " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            // no configuration file watchers: each takes one of the user's few inotify instances
            start.EnvironmentVariables["DOTNET_hostBuilder__reloadConfigOnChange"] = "false";
            _process = Process.Start(start);
            var line = _process.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("LISTENING ")) throw new InvalidOperationException(name + " stand-in did not start: " + line);
            BaseUrl = "http://127.0.0.1:" + line.Substring(10).Trim();
        }

        public string Get(string path)
        {
            using (var client = new WebClient())
                return client.DownloadString(BaseUrl + path);
        }

        public void Dispose()
        {
            try { if (!_process.HasExited) _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
        }
    }

    public sealed class MailServerStandIn : StandIn { public MailServerStandIn() : base("MailServer") { } }

    public sealed class ComputerVisionStandIn : StandIn { public ComputerVisionStandIn() : base("ComputerVision") { } }

    public sealed class TranslatorStandIn : StandIn { public TranslatorStandIn() : base("Translator") { } }

    public sealed class RecaptchaStandIn : StandIn { public RecaptchaStandIn() : base("Recaptcha") { } }
}
