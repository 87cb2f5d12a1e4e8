using System;
using System.Diagnostics;
using System.IO;

namespace QuasaRo.Tests.SqlServer
{
    /// <summary>
    /// Starts the SQL Server stand-in (stubs/SqlServer) on a free port with a fresh database folder and stops it afterwards.
    /// The dll comes from QUASARO_SQLSERVER_DLL or stubs/SqlServer/bin/Release/net10.0 below the repository root.
    /// </summary>
    public sealed class SqlServerFixture : IDisposable
    {
        readonly Process _process;
        readonly string _folder;

        public string ConnectionString { get; }

        public SqlServerFixture()
        {
            var dll = Environment.GetEnvironmentVariable("QUASARO_SQLSERVER_DLL");
            if (string.IsNullOrEmpty(dll) || !File.Exists(dll))
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "SqlServer", "SqlServer.csproj"))) dir = dir.Parent;
                if (dir == null) throw new InvalidOperationException("stubs/SqlServer not found above " + AppDomain.CurrentDomain.BaseDirectory);
                dll = Path.Combine(dir.FullName, "stubs", "SqlServer", "bin", "Release", "net10.0", "SqlServer.dll");
                if (!File.Exists(dll))
                    Run("dotnet", "build \"" + Path.Combine(dir.FullName, "stubs", "SqlServer", "SqlServer.csproj") + "\" -c Release -nologo -v q -p:ArtifactsPath=");
            }
            _folder = Path.Combine(Path.GetTempPath(), "quasaro-sql-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(_folder);
            _process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" 0 \"" + _folder + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = false
            });
            var line = _process.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("LISTENING ")) throw new InvalidOperationException("SQL Server stand-in did not start: " + line);
            ConnectionString = "Data Source=127.0.0.1," + line.Substring(10).Trim() + ";Initial Catalog=QuasaRo;User ID=sa;Password=sa;Encrypt=false;Connect Timeout=30";
        }

        static void Run(string file, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
                p.WaitForExit();
        }

        public void Dispose()
        {
            try { if (!_process.HasExited) _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }
    }
}
