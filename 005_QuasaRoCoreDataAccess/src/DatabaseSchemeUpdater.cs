/*
 * Brings the database up to the current version by running embedded SQL installation scripts when
 * the stored version is below the scheme threshold, then applying each data patch whose version is
 * above the stored version, and finally storing LatestVersion. The stored version is read through
 * a settings helper resolved once from the object factory and shared by all methods. Separate
 * helpers create the ScheduledJobs and BatchJobs tables directly, and a nested adapter forwards
 * patch messages to an optional batch job logger.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.Data;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Extensions;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.DataAccess.DataPatches;
using QuasaRo.Core.Jobs;

namespace QuasaRo.Core.DataAccess
{
    public static class DatabaseSchemeUpdater
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DatabaseSchemeUpdater));

        /// <summary>
        /// Value stored after every successful update; IsUpdateNeeded compares against it.
        /// </summary>
        public const int LatestVersion = 89;

        /// <summary>
        /// Threshold for the SQL scripts: a stored version of 85 skips them (85 ≥ 82), while 70
        /// runs them before the patches.
        /// </summary>
        public const int LatestSchemeVersion = 82;

        private static IDbApplicationSettingsHelper _dbApplicationSettingsHelper;

        /// <summary>
        /// Resolved on first use and then reused for the lifetime of the process.
        /// </summary>
        private static IDbApplicationSettingsHelper DbApplicationSettingsHelper => _dbApplicationSettingsHelper ??
                                                                            (_dbApplicationSettingsHelper =
                                                                                IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>());

        public static bool IsUpdateNeeded(bool forceRefresh = false)
        {
            if (forceRefresh)
            {
                //force refresh
                DbApplicationSettingsHelper.Clear();
            }
            // Strictly greater, so a stored version equal to or above LatestVersion means no
            // update.
            return LatestVersion > DbApplicationSettingsHelper.DatabaseSchemaVersion;
        }

        public static bool UpdateDatabaseScheme(IScriptLog log = null, IBatchJobLogger batchJobLogger = null)
        {
            Log.Debug($"UpdateDatabaseScheme requested from {DbApplicationSettingsHelper.DatabaseSchemaVersion} to {LatestVersion}");
            // Returns without running scripts or patches, and leaves the stored version and
            // DatabaseIsUpdated unchanged.
            if (ApplicationSettings.Instance.IsReadOnly)
            {
                Log.Warn("Database needs to be updated but application is in readonly mode so db update is skipped.");
                return false;
            }

            var commandTimeout = ApplicationSettings.Instance.DatabaseCommandTimeout;
            var cfg = IVObjectFactory.GetInstance<IConfiguration>();

            if (DbApplicationSettingsHelper.DatabaseSchemaVersion < LatestSchemeVersion)
            {
                using (var connection = new SqlConnection(cfg.ConnectionString))
                {
                    // Runs every embedded *.sql resource from the script folder with the
                    // configured timeout; log may be null.
                    connection.RunInstallationScript(new ResourceFolder(typeof(IRepositoryFactory).Assembly, "QuasaRo.Core.DataAccess.script"), "*.sql", commandTimeout, log);
                }
            }
            var patches = DataPatchFactory.List();
            var patchLogger = new BatchDataPatchLogger(batchJobLogger);
            // Progress is i/Count as a percentage, so four patches report 0, 25, 50 and 75, and
            // 100 is never sent from the loop.
            for (var i = 0; i < patches.Count; i++)
            {
                IDataPatch patch = patches[i];
                batchJobLogger?.UpdateProgress((int)(100d * i / patches.Count), "Applying patch " + patch.GetType().Name);
                // The stored version is read again on every pass. Example: stored 83 with patches
                // at 80, 84 and 89 applies only 84 and 89.
                if (DbApplicationSettingsHelper.DatabaseSchemaVersion < patch.Version)
                {
                    batchJobLogger?.UpdateMessage($"Applying data patch {patch.GetType().Name} for version {patch.Version}");
                    patch.Apply(patchLogger);
                }
            }
            //databaseVersion has been updated runtime but not saved to db. Update it
            DbApplicationSettingsHelper.DatabaseSchemaVersion = LatestVersion;
            // Set only on the path where the update completes.
            DatabaseIsUpdated = true;
            Log.Debug($"UpdateDatabaseScheme completed. Now {DbApplicationSettingsHelper.DatabaseSchemaVersion}");
            return true;
        }

        /// <summary>
        /// Lists the same scripts UpdateDatabaseScheme runs, using the same folder and pattern,
        /// without executing them.
        /// </summary>
        public static List<ScriptPart> GetSqlScripts()
        {
            return SqlUtil.GetInstallationScripts(new ResourceFolder(typeof(IRepositoryFactory).Assembly, "QuasaRo.Core.DataAccess.script"), "*.sql");
        }

        public static bool UpdateDatabaseSchemeIfNecessary(bool markSetupAsComplete, IBatchJobLogger batchJobLogger = null)
        {
            Log.Debug($"UpdateDatabaseSchemeIfNecessary: installed:{DbApplicationSettingsHelper.DatabaseSchemaVersion} latest:{LatestVersion}");
            // Passes true so the helper is cleared before the version is compared.
            if (!IsUpdateNeeded(true))
            {
                return false;
            }
            if (UpdateDatabaseScheme(null, batchJobLogger))
            {
                // Setup is marked complete only when an update actually ran; both "no update
                // needed" and the read-only skip return false.
                if (markSetupAsComplete)
                {
                    DbApplicationSettingsHelper.SetupCompleted = true;
                }

                return true;
            }
            return false;
        }

        public static bool DatabaseIsUpdated { get; set; }

        public static void EnsureScheduledJobsTable(IScriptLog log = null)
        {
            Log.Debug("EnsureScheduledJobsTable requested");

            var cfg = IVObjectFactory.GetInstance<IConfiguration>();

            using (var connection = new SqlConnection(cfg.ConnectionString))
            {
                // With no ApplicationSettings table there is no version to read, so the method
                // returns without running anything.
                if (!connection.TableExists("dbo", "ApplicationSettings"))
                {
                    Log.Debug("Application settings does not exists, cannot check version");
                    return;
                }
                var existingSchemeVersion = SqlUtil.GetScalarIntValue("select value from applicationsettings where \"key\"='DatabaseSchemaVersion'", connection);
                // The ScheduledJobs script runs only for stored versions below 79.
                if (existingSchemeVersion >= 79)
                    return;

                connection.RunInstallationScript(new ResourceFolder(typeof(IRepositoryFactory).Assembly, "QuasaRo.Core.DataAccess.script"), "ScheduledJobs.sql", -1, log);
                Log.Debug("Ran Scheduled jobs script");
            }
        }

        public static void EnsureBatchJobTable(IScriptLog log = null)
        {
            Log.Debug("EnsureBatchJobTable requested");

            var cfg = IVObjectFactory.GetInstance<IConfiguration>();

            using (var connection = new SqlConnection(cfg.ConnectionString))
            {
                // An existing table ends the method early; after the script runs, the table is
                // checked again and a missing table throws.
                if (connection.TableExists("dbo", "BatchJobs"))
                {
                    return;
                }
                connection.RunInstallationScript(new ResourceFolder(typeof(IRepositoryFactory).Assembly, "QuasaRo.Core.DataAccess.script"), "BatchJobs.sql", -1, log);
                if (!connection.TableExists("dbo", "BatchJobs"))
                {
                    throw new ApplicationException("Tried to create BatchJobs table but failed");
                }
                Log.Debug("BatchJobs table added");
            }
        }

        /// <summary>
        /// Adapts IDataPatchLogger to the optional batch job logger; when that logger is null,
        /// messages are dropped.
        /// </summary>
        private class BatchDataPatchLogger : IDataPatchLogger
        {
            private readonly IBatchJobLogger _logger;

            internal BatchDataPatchLogger(IBatchJobLogger logger)
            {
                _logger = logger;
            }

            void IDataPatchLogger.Log(string message)
            {
                _logger?.UpdateMessage(message);
            }
        }
    }
}
