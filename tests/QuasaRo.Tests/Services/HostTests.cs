using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Lib;
using QuasaRo.Core.Platform;
using QuasaRo.Tests.DataAccess;
using QuasaRo.Tests.Web;
using Xunit;

namespace QuasaRo.Tests.Services
{
    public class HostTests
    {
        /// <summary>The host's folder as ./build.sh core runs it (under $QUASARO_ARTIFACTS when set).</summary>
        static string HostFolder()
        {
            var artifacts = Environment.GetEnvironmentVariable("QUASARO_ARTIFACTS");
            return string.IsNullOrEmpty(artifacts)
                ? Path.Combine(WebAppFixture.FindRepository(), "042_QuasaRoCoreHost", "bin", "Release", "net48")
                : Path.Combine(artifacts, "bin", "QuasaRo.Core.Host", "release");
        }

        static void WaitFor(Func<bool> condition)
        {
            var until = DateTime.UtcNow.AddSeconds(60);
            while (!condition() && DateTime.UtcNow < until) Thread.Sleep(250);
        }

        [Fact]
        public void HostStartPath_RunsJobsWithInterval()
        {
            // as ./build.sh core does it: the schema (and the scheduled jobs its data patches register), then the host
            // (QuasaRo.Core.Host.exe -console) with its own config and bin on that database
            using (var database = new DataAccessFixture())
            {
                var users = IVObjectFactory.GetInstance<IConsentUserRepository>();
                var user = new DbConsentUser { FirstName = "Ada", LastName = "L", Email = "ada@example.org" };
                using (new Context<SimpleOwinContext>(new SimpleOwinContext()))
                {
                    OwinContextObject.Set(new RequestOperationContext { ClientIp = "127.0.0.1", Username = "tester", Description = "test" });
                    users.Create(user);
                    users.Delete(user.Id);
                }
                // the upload and zip folders of the host's config (App_Data/Upload, App_Data/Zip), each with a file of
                // 3 days ago, and the zip folder with a new one
                var folder = HostFolder();
                string PutFile(string name, int ageDays)
                {
                    var path = Path.Combine(folder, "App_Data", name);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, name);
                    // Mono takes a file's creation time from its modification time
                    File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-ageDays));
                    return path;
                }
                var oldZip = PutFile("Zip/" + ZipDownloadHelper.ArchivePrefix + "old-test.zip", 3);
                var oldUpload = PutFile("Upload/old-test-upload", 3);
                var newZip = PutFile("Zip/" + ZipDownloadHelper.ArchivePrefix + "new-test.zip", 0);

                var start = new ProcessStartInfo("mono", "QuasaRo.Core.Host.exe -console")
                {
                    WorkingDirectory = folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
                };
                start.EnvironmentVariables["CUSTOMCONNSTR_Database"] = database.ConnectionString;
                var log = new StringBuilder();
                using (var host = new Process { StartInfo = start })
                {
                    host.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
                    host.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
                    host.Start();
                    host.BeginOutputReadLine();
                    host.BeginErrorReadLine();
                    try
                    {
                        // CleanUpConsentUserJob, one of the jobs with an Interval, purges the deleted user
                        WaitFor(() => users.IsDeleteCompleteAsync(user.Id).Result);
                        Assert.True(users.IsDeleteCompleteAsync(user.Id).Result, log.ToString());
                        Assert.NotNull(IVObjectFactory.GetInstance<IScheduledJobRepository>().GetAll().Single(j => j.Name == "CleanUpConsentUserJob").LastRun);

                        // CleanUpJob removes the old zip and upload through the platform provider the config names, and
                        // keeps the new zip
                        WaitFor(() => !File.Exists(oldZip) && !File.Exists(oldUpload));
                        Assert.False(File.Exists(oldZip), log.ToString());
                        Assert.False(File.Exists(oldUpload), log.ToString());
                        Assert.True(File.Exists(newZip));
                    }
                    finally
                    {
                        // Enter stops the host
                        if (!host.HasExited) host.StandardInput.WriteLine();
                        if (!host.WaitForExit(30000)) host.Kill();
                        foreach (var file in new[] { oldZip, oldUpload, newZip }) File.Delete(file);
                    }
                }
            }
        }
    }
}
