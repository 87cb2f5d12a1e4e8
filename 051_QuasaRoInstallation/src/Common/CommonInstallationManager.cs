/*
 * Wraps each installation action in its own installer object and runs it through the shared
 * InstallationManager, one installer per call. The three SQL Server actions first normalise the
 * server name and port with AdjustServerAndPort. A "host,port" name and a separate port parameter
 * therefore end up as a bare host name plus a port. The XML merge and directory removal actions
 * pass their arguments through unchanged.
 */
using System;
using System.Configuration.Install;
using EPiServer.Install;

namespace QuasaRo.Installation.Common
{
    public class CommonInstallationManager
    {
        /// <summary>
        /// The manager supplied by the calling cmdlet. Every installer is created with it and
        /// installed through it.
        /// </summary>
        private readonly InstallationManager _installationManager;
        public CommonInstallationManager(InstallationManager installationManager)
        {
            _installationManager = installationManager;
        }

        public void MergeXmlFile(string sourceFilePath, string destinationFilePath)
        {
           var installer = new MergeEPiXmlFileInstaller(_installationManager,sourceFilePath,destinationFilePath);
           _installationManager.Install(installer);
        }

        public void MergeXmlFileFromSourceXml(string sourceXml, string destinationFilePath)
        {
          var installer = new MergeEPiXmlFileFromSourceXmlInstaller(_installationManager,sourceXml,destinationFilePath);
          _installationManager.Install(installer);
        }

        public void ExecuteEPiSqlMergeScript(string sqlServerName, int sqlServerPort, string databaseName, string loginName, string loginPassword, string scriptPath, bool backupDatabase)
        {
            AdjustServerAndPort(ref sqlServerName, ref sqlServerPort);
            Installer installer = new ExecuteEPiSqlMergeScriptInstaller(_installationManager, sqlServerName, sqlServerPort, databaseName, loginName, loginPassword,scriptPath,backupDatabase);
            _installationManager.Install(installer);
        }

        public void SetIvIdentityGlobalRole(string sqlServerName, int sqlServerPort, string databaseName, string loginName, string loginPassword, string identity, int globalRole)
        {
            AdjustServerAndPort(ref sqlServerName, ref sqlServerPort);
            Installer installer = new SetIvIdentityGlobalRoleInstaller(_installationManager, sqlServerName, sqlServerPort, databaseName, loginName, loginPassword, identity, globalRole);
            _installationManager.Install(installer);
        }    

        /// <summary>
        /// Worked cases: port 0 with "dbhost,1444" gives "dbhost" and 1444. Port 0 with "dbhost"
        /// keeps the name and uses 1433. Port 1500 with "dbhost,1444" gives "dbhost" and keeps
        /// 1500, so an explicit port wins over one in the name.
        /// </summary>
        private static void AdjustServerAndPort(ref string sqlServerName, ref int sqlServerPort)
        {
            int portIndex;

            if (sqlServerPort == 0)
            {
                var port = ExtractServerPort(sqlServerName, out portIndex);
                if (port.HasValue)
                {
                    sqlServerPort = port.Value;
                    sqlServerName = sqlServerName.Substring(0, portIndex);
                }
                else
                {
                    // 1433 is the default SQL Server TCP port. It is used when neither the
                    // parameter nor the name supplies a port.
                    sqlServerPort = 1433;
                }
            }
            else
            {
                // The port parsed from the name is discarded here; only the name is trimmed.
                if (ExtractServerPort(sqlServerName, out portIndex).HasValue)
                {
                    sqlServerName = sqlServerName.Substring(0, portIndex);
                }
            }
        }

        /// <summary>
        /// Returns the number after the first comma and sets portIndex to that comma's position, or
        /// -1 when there is no comma. "dbhost,abc" gives null, so that name stays unchanged and,
        /// with port 0, falls back to 1433.
        /// </summary>
        private static int? ExtractServerPort(string sqlServerName, out int portIndex)
        {
            portIndex = sqlServerName.IndexOf(',');
            int sqlServerPort;
            if (portIndex > -1 && int.TryParse(sqlServerName.Substring(portIndex + 1), out sqlServerPort))
            {
                return sqlServerPort;
            }
            return null;
        }

        public void AddClientIdentity(string sqlServerName,
                                      int sqlServerPort,
                                      string databaseName,
                                      string loginName,
                                      string loginPassword,
                                      string username,
                                      string password,
                                      bool allowImpersonate)
        {
            AdjustServerAndPort(ref sqlServerName, ref sqlServerPort);
            Installer installer = new AddClientIdentityInstaller(
                _installationManager,
                sqlServerName,
                sqlServerPort,
                databaseName,
                loginName,
                loginPassword,
                username,
                password,
                allowImpersonate
                );

            _installationManager.Install(installer);
        }

        /// <summary>
        /// No server adjustment is needed here. The three flags go as plain booleans to
        /// RemoveIvDirectoryInstaller, which decides on emptiness, read-only handling and climbing
        /// to empty parents.
        /// </summary>
        public void RemoveDirectory(string directoryPath, bool failIfNotEmpty, bool forceDelete, bool removeEmptyParents)
        {
            _installationManager.Install(new RemoveIvDirectoryInstaller(_installationManager,
                                                                        directoryPath,
                                                                        failIfNotEmpty,
                                                                        forceDelete,
                                                                        removeEmptyParents));

        }
    }
}
