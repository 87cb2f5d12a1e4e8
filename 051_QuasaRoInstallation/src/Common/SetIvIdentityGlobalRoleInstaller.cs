using System;
using System.Collections;
using System.Data.SqlClient;
using EPiServer.Install;
using EPiServer.Install.SqlServer.Installers;

namespace QuasaRo.Installation.Common
{
    /// <summary>
    /// Installer for setting global role for a specific identity.
    /// It assumes that the database is already created with the GlobalRoleIdentities table.
    /// </summary>
    public class SetIvIdentityGlobalRoleInstaller : SqlServerItemInstaller
    {
        readonly string _identity;
        readonly int _globalRole;
        /// <summary>
        /// Null when the identity had no row before Install; Rollback then only deletes the row.
        /// Rollback leaves the row alone when Install failed before reading it.
        /// </summary>
        private int? _backupGlobalRole;
        private bool _backupRead;

        /// <summary>
        /// Initializes a new instance of the <see cref="SetIvIdentityGlobalRoleInstaller"/> class.
        /// </summary>
        /// <param name="installationManager">The installation manager.</param>
        /// <param name="sqlServerName">Name of the SQL server.</param>
        /// <param name="sqlServerPort">The SQL server port.</param>
        /// <param name="databaseName">Name of the database.</param>
        /// <param name="loginName">Name of the login.</param>
        /// <param name="loginPassword">The login password.</param>
        /// <param name="identity">The identity.</param>
        /// <param name="globalRole">The global role.</param>
        public SetIvIdentityGlobalRoleInstaller(InstallationManager installationManager, string sqlServerName, int sqlServerPort, string databaseName, string loginName, string loginPassword, string identity, int globalRole)
            : base(installationManager, sqlServerName, sqlServerPort, databaseName, loginName, loginPassword)
        {
            _identity = identity;
            _globalRole = globalRole;
        }

        #region SqlServerItemInstaller

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            try
            {
                // Read before writing so that Rollback can put the previous value back.
                _backupGlobalRole = GetCurrentGlobalRole();
                _backupRead = true;
                ProgressReporter.WriteProgress(ProgressType.Verbose, "Backup old GlobalRole: " + _backupGlobalRole.GetValueOrDefault());

                SetGlobalRole(_globalRole);
                ProgressReporter.WriteProgress(ProgressType.Verbose, "Set GlobalRole: " + _globalRole);
            }
            catch (Exception exc)
            {
                ProgressReporter.WriteProgress(exc, "Error invoking SetIvIdentityGlobalRoleInstaller.Install");
                throw;
            }
        }

        private int? GetCurrentGlobalRole()
        {
            using (var cmd = ConnectionFactory.CreateCommand(false))
            {
                cmd.CommandText = "SELECT GlobalRoleId FROM GlobalRoleIdentities WHERE [Identity] = @identity";
                cmd.Parameters.Add(new SqlParameter("@identity", _identity));
                // ExecuteScalar returns null when no row matches, which the cast keeps as null.
                return (int?) cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Rollbacks the installation by restoring the previous global role.
        /// </summary>
        /// <param name="savedState">State of the saved.</param>
        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
            if (!_backupRead)
            {
                return;
            }
            ProgressReporter.WriteProgress(ProgressType.Verbose, "Restoring old GlobalRole: " + _backupGlobalRole.GetValueOrDefault());
            // A null backup deletes the identity's row and inserts nothing.
            SetGlobalRole(_backupGlobalRole);
        }

        #endregion

        private void SetGlobalRole(int? globalRole)
        {
            using (var cmd = ConnectionFactory.CreateCommand(true))
            {
                // Delete then insert, so this method leaves at most one row for the identity.
                cmd.CommandText = "DELETE FROM GlobalRoleIdentities WHERE [Identity] = @identity";
                cmd.Parameters.Add(new SqlParameter("@identity", _identity));
                cmd.ExecuteNonQuery();

                var roleId = globalRole.GetValueOrDefault();
                // Role ids of zero or less mean no role, and the row stays deleted.
                if (roleId>0)
                {
                    cmd.CommandText = "INSERT INTO GlobalRoleIdentities([Identity], GlobalRoleId) VALUES(@identity,@globalRoleId)";
                    // Parameters accumulate on the same command, so the insert reuses @identity
                    // from the delete.
                    cmd.Parameters.Add(new SqlParameter("@globalRoleId", roleId));
                    cmd.ExecuteNonQuery();
                }

                // The commit happens only when the command carries a transaction.
                if (cmd.Transaction != null)
                {
                    cmd.Transaction.Commit();
                }
            }
        }
    }
}
