/*
 * Installer step that adds one row to the ClientIdentities table and stores a hash of the
 * password, not the password itself. Install first checks the username. It then accepts an
 * existing row whose stored hash matches the given password, fails if the hash differs, or inserts
 * a new row. Only a newly inserted username is recorded in the installer state under
 * "clientIdentityCreated". Rollback reads that key to delete exactly that row, so an identity that
 * was already there is left in place.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Data;
using System.Data.SqlClient;
using EPiServer.Install;
using QuasaRo.Installation.Common.Util;

namespace QuasaRo.Installation.Common
{
    public class AddClientIdentityInstaller : EPiServer.Install.SqlServer.Installers.SqlServerItemInstaller
    {
        private readonly string _password;
        private readonly string _username;
        private readonly bool _allowImpersonate;

        public AddClientIdentityInstaller(InstallationManager installationManager,
                                   string sqlServerName,
                                   int sqlServerPort,
                                   string databaseName,
                                   string loginName,
                                   string loginPassword,
                                   string username,
                                   string password,
                         bool allowImpersonate)
            : base(installationManager, sqlServerName, sqlServerPort, databaseName, loginName, loginPassword)
        {
            _username = username;
            // A null password is treated as an empty string, so the hash check and the insert
            // always get a non-null value.
            _password = password ?? "";
            _allowImpersonate = allowImpersonate;
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            try
            {
                if (string.IsNullOrEmpty(_username))
                {
                    throw new ArgumentException("You have to supply a username");
                }

                // Running again with the same username and password succeeds without changing
                // anything. A different password for an existing username is an error.
                if (DoesClientIdentityExist(_username))
                {
                    if (!IdenticalHashExists(_username, _password))
                        throw new ApplicationException("Cannot add client identity. Client identity already exists.");
                }
                else
                {
                    CreateClientIdentity(_username, _password, _allowImpersonate);
                    // The key is recorded only after the insert succeeds, so a failed insert
                    // leaves nothing for Rollback to delete.
                    stateSaver.Add("clientIdentityCreated", _username);
                    ProgressReporter.WriteProgress(ProgressType.Verbose, "Client identity added: " + _username);
                }
            }
            catch (Exception ex)
            {
                ProgressReporter.WriteProgress(ex, "Error invoking AddClientIdentityInstaller.Install");
                // After reporting, the exception is rethrown so the step still fails for the
                // caller.
                throw;
            }
        }


        /// <summary>
        /// Reads the stored hash for the username and checks the plain password against it with
        /// PasswordUtil.ValidatePassword. It is only called after DoesClientIdentityExist has found
        /// the row.
        /// </summary>
        private bool IdenticalHashExists(string username, string password)
        {
            using (IDbCommand command = ConnectionFactory.CreateCommand(false))
            {
                command.CommandText = "SELECT [PasswordHash] FROM ClientIdentities WHERE [Username] = @username";

                command.Parameters.Add(new SqlParameter("@username", username));

                var passwordHash = (string)command.ExecuteScalar();
                return PasswordUtil.ValidatePassword(password, passwordHash);
            }
        }

        private bool DoesClientIdentityExist(string username)
        {
            using (IDbCommand command = ConnectionFactory.CreateCommand(false))
            {
                command.CommandText = "SELECT 1 FROM ClientIdentities WHERE [Username] = @username";

                command.Parameters.Add(new SqlParameter("@username", username));

                // The query yields 1 when a row matches and null when none does, so the nullable
                // cast turns a missing row into false.
                return (int?)command.ExecuteScalar() == 1;
            }
        }

        private void CreateClientIdentity(string username, string password,bool allowImpersonate)
        {
            // Only the value from PasswordUtil.CreateHash is written to the table.
            var hash = PasswordUtil.CreateHash(password);

            using (IDbCommand command = ConnectionFactory.CreateCommand(true))
            {
                command.CommandText = "INSERT INTO ClientIdentities([Username], PasswordHash,AllowImpersonate) VALUES(@username,@passwordHash,@allowImpersonate)";

                command.Parameters.Add(new SqlParameter("@username", username));
                command.Parameters.Add(new SqlParameter("@passwordHash", hash));
                command.Parameters.Add(new SqlParameter("@allowImpersonate", allowImpersonate));
                command.ExecuteNonQuery();

                // When CreateCommand(true) attached a transaction, it is committed here right
                // after the insert. Undoing the insert later is left to Rollback and
                // DeleteClientIdentity.
                if (command.Transaction != null)
                {
                    command.Transaction.Commit();
                }
            }
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);

            // The key exists only when Install inserted a new row, so an identity that matched an
            // existing hash is not deleted.
            if (savedState.Contains("clientIdentityCreated"))
            {
                string username = (string)savedState["clientIdentityCreated"];
                ProgressReporter.WriteProgress(ProgressType.Verbose, "Deleting created ClientIdentity: " + username);
                DeleteClientIdentity(username);
            }
        }

        /// <summary>
        /// Deletes by username and commits any attached transaction, the same way
        /// CreateClientIdentity does.
        /// </summary>
        private void DeleteClientIdentity(string username)
        {
            using (IDbCommand command = ConnectionFactory.CreateCommand(true))
            {
                command.CommandText = "DELETE FROM ClientIdentities WHERE [Username] = @username";

                command.Parameters.Add(new SqlParameter("@username", username));
                command.ExecuteNonQuery();

                if (command.Transaction != null)
                {
                    command.Transaction.Commit();
                }
            }
        }

    }
}
