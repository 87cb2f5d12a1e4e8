/*
 * Installer step that runs the SQL installation scripts in a directory against one database,
 * optionally protected by a full database backup. Install checks that the directory exists, writes
 * the backup when asked, and runs the scripts through SqlUtil.RunInstallationScript. Rollback
 * restores the database from that backup, and Commit deletes the backup file. The _backupFile
 * field carries the backup location from Install to Rollback or Commit. It is reset to null when
 * the backup fails or the file is removed, which is how the later steps know whether there is
 * anything to restore or delete.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using EPiServer.Install;
using EPiServer.Install.Common;
using Meridium.Lib.Data;

namespace QuasaRo.Installation.Common
{
    public class ExecuteEPiSqlMergeScriptInstaller : EPiServer.Install.SqlServer.Installers.SqlServerItemInstaller
    {
        /// <summary>
        /// A directory, not a single file. The first character of its full path is also passed to
        /// TempPath when the backup location is chosen.
        /// </summary>
        private readonly DirectoryInfo _scriptPath;
        private FileInfo _backupFile;
        private readonly bool _backupDatabase;

        public ExecuteEPiSqlMergeScriptInstaller(InstallationManager installationManager,
                                          string sqlServerName,
                                          int sqlServerPort,
                                          string databaseName,
                                          string loginName,
                                          string loginPassword,
                                          string scriptPath,
                                          bool backupDatabase)
            : base(installationManager, sqlServerName, sqlServerPort, databaseName, loginName, loginPassword)
        {
            _scriptPath = new DirectoryInfo(scriptPath);
            _backupDatabase = backupDatabase;
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            try
            {
                if (!_scriptPath.Exists)
                {
                    throw new ApplicationException("Cannot find scriptPath '" + _scriptPath.FullName + "'");
                }

                ProgressReporter.WriteProgress(ProgressType.Verbose, "ScriptPath found");

                ProgressReporter.WriteProgress(ProgressType.Verbose, "Creating QuasaRo database backup.");
                // Without a backup, Rollback has nothing to restore and the database keeps
                // whatever the scripts changed.
                if (_backupDatabase)
                {
                    BackupDatabase();
                }

                ProgressReporter.WriteProgress(ProgressType.Verbose, "Executing update scripts");

                using (IDbConnection con = ConnectionFactory.CreateConnection())
                {
                    // A false result from the script runner becomes an exception, so the step
                    // fails like any other error.
                    if (!SqlUtil.RunInstallationScript(con, _scriptPath))
                    {
                        throw new ApplicationException("DbInstallation failed");
                    }
                }
            }
            catch (Exception ex)
            {
                ProgressReporter.WriteProgress(ex, "Error invoking ExecuteEPiSqlMergeScriptInstaller.Install");
                throw;
            }
        }


        /// <summary>
        /// The restore decision is left to RestoreDatabase, which does nothing when backups were
        /// off or no backup file was written.
        /// </summary>
        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);

            ProgressReporter.WriteProgress(ProgressType.Verbose, "Restoring QuasaRo database from backup.");
            RestoreDatabase();
        }

        /// <summary>
        /// After a successful installation the backup is no longer needed, so the file is deleted.
        /// </summary>
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);

            ProgressReporter.WriteProgress(ProgressType.Verbose,
                                           string.Format("Commit, backupfile '{0}'.",
                                                         (_backupFile != null ? _backupFile.FullName : "none")));
            RemoveBackupFile();
        }

        /// <summary>
        /// Runs each BACKUP, ALTER DATABASE and RESTORE statement on a command from
        /// MasterDbConnectionFactory, not the database's own ConnectionFactory. Each command is
        /// disposed after its one statement.
        /// </summary>
        private void RunMasterCommand(string sql)
        {
            using (IDbCommand command = MasterDbConnectionFactory.CreateCommand(false))
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Bracket-quotes a name and doubles any closing bracket: "my]db" becomes "[my]]db]", and
        /// null gives "[]".
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Doubles single quotes for use inside a '...' literal, so "C:\it's\x.bak" becomes
        /// "C:\it''s\x.bak". The caller writes the surrounding quotes.
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        #region Backup/Restore
        private void BackupDatabase()
        {
            var tempPath = new TempPath(_scriptPath.FullName[0]);

            // A new GUID file name stops each backup from overwriting an earlier one.
            _backupFile = new FileInfo(Path.Combine(tempPath.FullName, Guid.NewGuid().ToString()));

            try
            {
                RunMasterCommand(string.Format(
                    "BACKUP DATABASE {0} TO DISK = '{1}' WITH FORMAT, MEDIANAME = 'QuasaRoInstallBackup', NAME='Full backup of QuasaRoDb before upgrade';",
                    QuoteName(DatabaseName),
                    QuoteLiteral(_backupFile.FullName)));

                ProgressReporter.WriteProgress(ProgressType.Verbose,
                                        string.Format("Backed up database to file '{0}'.",
                                        _backupFile.FullName));
            }
            catch (Exception ex)
            {
                // Clearing the field tells RestoreDatabase and RemoveBackupFile that no backup
                // exists. The wrapped exception stops Install before any script runs.
                _backupFile = null;
                throw new ApplicationException(string.Format("Backup database '{0}' failed", DatabaseName), ex);
            }
        }

        private void RestoreDatabase()
        {
            if (!_backupDatabase)
            {
                return;
            }

            if (_backupFile == null)
            {
                return;
            }

            // A backup that was recorded but has since vanished is raised as an error, not
            // skipped, because the database cannot be returned to its earlier state.
            if (!_backupFile.Exists)
            {
                throw new ApplicationException("Cannot restore from backup, missing backupfile '" + _backupFile.FullName + "'");
            }

            try
            {
                // We must put database in single user mode to be able to restore database
                RunMasterCommand(string.Format("ALTER DATABASE {0} SET SINGLE_USER WITH ROLLBACK IMMEDIATE",
                                                QuoteName(DatabaseName)));

                try
                {
                    RunMasterCommand(String.Format("RESTORE DATABASE {0} FROM DISK = '{1}' WITH REPLACE;",
                                                    QuoteName(DatabaseName),
                                                    QuoteLiteral(_backupFile.FullName)));
                }
                catch (Exception)
                {

                    ProgressReporter.WriteProgress(ProgressType.Info, "Restore database from backup '" + _backupFile.FullName + "' failed.");
                    throw;

                }
                finally
                {
                    // Runs whether or not RESTORE succeeded, so a failed restore does not leave
                    // the database in single-user mode.
                    RunMasterCommand(string.Format("ALTER DATABASE {0} SET MULTI_USER WITH ROLLBACK IMMEDIATE", QuoteName(DatabaseName)));

                }


                // The file is deleted only after a successful restore; after a failure it stays on
                // disk.
                RemoveBackupFile();
            }
            catch (Exception ex)
            {
                // Any failure, including the switch to single-user mode, is reported as one
                // restore error, with the cause as the inner exception.
                throw new ApplicationException(string.Format("Restore database '{0}' failed", DatabaseName), ex);
            }
        }

        private void RemoveBackupFile()
        {
            // Setting the field to null makes any repeated call a no-op.
            if (_backupFile != null && _backupFile.Exists)
            {
                ProgressReporter.WriteProgress(ProgressType.Verbose, "Removing QuasaRo database backup.");
                _backupFile.Delete();
                _backupFile = null;
            }
        }

        #endregion Backup/Restore
    }


}
