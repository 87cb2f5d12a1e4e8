using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Host;
using QuasaRo.Core.Lib;
using QuasaRo.Core.Platform;
using QuasaRo.Tests.DataAccess;
using QuasaRo.Tests.SqlServer;
using Xunit;

namespace QuasaRo.Tests.Services
{
    public class HostTests
    {
        /// <summary>The updater keeps the settings helper (and its connection string) of the first database it saw.</summary>
        static void ForgetUpdaterSettingsHelper() =>
            typeof(DatabaseSchemeUpdater).GetField("_dbApplicationSettingsHelper", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

        [Fact]
        public void HostStartPath_RunsJobsWithInterval()
        {
            DataAccessFixture.UseCoreEfConfiguration();
            // the upload and zip folders of the platform provider the config names, each with a file of 3 days ago
            // and the zip folder with a new one
            var root = Path.Combine(Path.GetTempPath(), "qr-host-" + Guid.NewGuid().ToString("N"));
            CoreConfigurationSection.Instance.UploadFolder = Path.Combine(root, "Upload");
            CoreConfigurationSection.Instance.ZipArchiveFolder = Path.Combine(root, "Zip");
            string PutFile(string folder, string name, int ageDays)
            {
                var path = Path.Combine(root, folder, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, name);
                // Mono takes a file's creation time from its modification time
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-ageDays));
                return path;
            }
            var oldZip = PutFile("Zip", ZipDownloadHelper.ArchivePrefix + "old.zip", 3);
            var oldUpload = PutFile("Upload", "old-upload", 3);
            var newZip = PutFile("Zip", ZipDownloadHelper.ArchivePrefix + "new.zip", 0);
            using (var server = new SqlServerFixture())
            {
                // the application's "Database" connection string, as DataAccessFixture sets it
                ConfigurationManager.ConnectionStrings.Remove(DefaultConfiguration.PrimaryConnectionStringName);
                ConfigurationManager.ConnectionStrings.Add(new ConnectionStringSettings(DefaultConfiguration.PrimaryConnectionStringName, server.ConnectionString, "System.Data.SqlClient"));
                ForgetUpdaterSettingsHelper();
                var host = new QuasaRoHostService();
                try
                {
                    // as ./build.sh core does it: the schema (and the scheduled jobs its data patches register), then the host
                    Assert.True(DatabaseSchemeUpdater.UpdateDatabaseScheme());
                    var users = IVObjectFactory.GetInstance<IConsentUserRepository>();
                    var user = new DbConsentUser { FirstName = "Ada", LastName = "L", Email = "ada@example.org" };
                    using (new Context<SimpleOwinContext>(new SimpleOwinContext()))
                    {
                        OwinContextObject.Set(new RequestOperationContext { ClientIp = "127.0.0.1", Username = "tester", Description = "test" });
                        users.Create(user);
                        users.Delete(user.Id);
                    }

                    host.ConsoleStart();

                    // CleanUpConsentUserJob, one of the jobs with an Interval, purges the deleted user
                    var until = DateTime.UtcNow.AddSeconds(60);
                    while (!users.IsDeleteCompleteAsync(user.Id).Result && DateTime.UtcNow < until) Thread.Sleep(250);
                    Assert.True(users.IsDeleteCompleteAsync(user.Id).Result);
                    Assert.NotNull(IVObjectFactory.GetInstance<IScheduledJobRepository>().GetAll().Single(j => j.Name == "CleanUpConsentUserJob").LastRun);

                    // CleanUpJob removes the old zip and upload through the platform provider, and keeps the new zip
                    until = DateTime.UtcNow.AddSeconds(60);
                    while ((File.Exists(oldZip) || File.Exists(oldUpload)) && DateTime.UtcNow < until) Thread.Sleep(250);
                    Assert.False(File.Exists(oldZip));
                    Assert.False(File.Exists(oldUpload));
                    Assert.True(File.Exists(newZip));
                }
                finally
                {
                    host.ConsoleStop();
                    ForgetUpdaterSettingsHelper();
                    ConfigurationManager.ConnectionStrings.Remove(DefaultConfiguration.PrimaryConnectionStringName);
                    IVObjectFactory.Dispose();
                    Directory.Delete(root, true);
                }
            }
        }
    }
}
