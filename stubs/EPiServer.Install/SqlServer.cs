// Stand-in for EPiServer.Install's SQL Server parts (EPiServer Deployment Center), which no registry serves.
// Builds SqlClient connection strings and runs an installer step against one database.
using System.Collections;
using System.Configuration.Install;
using System.Data;
using System.Data.SqlClient;

namespace EPiServer.Install.SqlServer
{
    public class SqlServerConnectionFactory
    {
        public string ServerName { get; set; }
        public int ServerPort { get; set; }
        public int ConnectionTimeout { get; set; }
        public string DatabaseName { get; set; }
        public bool UseWindowsAuthentication { get; set; }
        public string SQLServerLoginName { get; set; }
        public string SQLServerLoginPassword { get; set; }

        public string ConnectionString
        {
            get
            {
                var builder = new SqlConnectionStringBuilder
                {
                    DataSource = ServerPort > 0 ? ServerName + "," + ServerPort : ServerName,
                    InitialCatalog = DatabaseName ?? "",
                    IntegratedSecurity = UseWindowsAuthentication
                };
                if (ConnectionTimeout > 0)
                {
                    builder.ConnectTimeout = ConnectionTimeout;
                }
                if (!UseWindowsAuthentication)
                {
                    builder.UserID = SQLServerLoginName ?? "";
                    builder.Password = SQLServerLoginPassword ?? "";
                }
                return builder.ConnectionString;
            }
        }

        public IDbConnection CreateConnection()
        {
            var connection = new SqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// An open command; with useTransaction it runs in a transaction the caller commits.
        /// Disposing the command closes its connection.
        /// </summary>
        public IDbCommand CreateCommand(bool useTransaction)
        {
            var connection = (SqlConnection)CreateConnection();
            var command = new OwnedConnectionCommand(connection);
            if (useTransaction)
            {
                command.Transaction = connection.BeginTransaction();
            }
            return command;
        }

        private sealed class OwnedConnectionCommand : IDbCommand
        {
            private readonly SqlCommand _command;

            public OwnedConnectionCommand(SqlConnection connection)
            {
                _command = connection.CreateCommand();
            }

            public IDbConnection Connection { get { return _command.Connection; } set { _command.Connection = (SqlConnection)value; } }
            public IDbTransaction Transaction { get { return _command.Transaction; } set { _command.Transaction = (SqlTransaction)value; } }
            public string CommandText { get { return _command.CommandText; } set { _command.CommandText = value; } }
            public int CommandTimeout { get { return _command.CommandTimeout; } set { _command.CommandTimeout = value; } }
            public CommandType CommandType { get { return _command.CommandType; } set { _command.CommandType = value; } }
            public IDataParameterCollection Parameters { get { return _command.Parameters; } }
            public UpdateRowSource UpdatedRowSource { get { return _command.UpdatedRowSource; } set { _command.UpdatedRowSource = value; } }
            public void Cancel() { _command.Cancel(); }
            public IDbDataParameter CreateParameter() { return _command.CreateParameter(); }
            public int ExecuteNonQuery() { return _command.ExecuteNonQuery(); }
            public IDataReader ExecuteReader() { return _command.ExecuteReader(); }
            public IDataReader ExecuteReader(CommandBehavior behavior) { return _command.ExecuteReader(behavior); }
            public object ExecuteScalar() { return _command.ExecuteScalar(); }
            public void Prepare() { _command.Prepare(); }

            public void Dispose()
            {
                var connection = _command.Connection;
                _command.Dispose();
                if (connection != null)
                {
                    connection.Dispose();
                }
            }
        }
    }
}

namespace EPiServer.Install.SqlServer.Installers
{
    /// <summary>
    /// Installer step on one SQL Server database, with a factory for it and one for master.
    /// </summary>
    public abstract class SqlServerItemInstaller : Installer
    {
        protected SqlServerItemInstaller(InstallationManager installationManager, string sqlServerName, int sqlServerPort,
                                         string databaseName, string loginName, string loginPassword)
        {
            ProgressReporter = installationManager;
            DatabaseName = databaseName;
            bool windowsAuthentication = string.IsNullOrEmpty(loginName);
            ConnectionFactory = new SqlServerConnectionFactory
            {
                ServerName = sqlServerName,
                ServerPort = sqlServerPort,
                DatabaseName = databaseName,
                UseWindowsAuthentication = windowsAuthentication,
                SQLServerLoginName = loginName,
                SQLServerLoginPassword = loginPassword
            };
            MasterDbConnectionFactory = new SqlServerConnectionFactory
            {
                ServerName = sqlServerName,
                ServerPort = sqlServerPort,
                DatabaseName = "master",
                UseWindowsAuthentication = windowsAuthentication,
                SQLServerLoginName = loginName,
                SQLServerLoginPassword = loginPassword
            };
        }

        public string DatabaseName { get; private set; }
        protected ProgressReporter ProgressReporter { get; private set; }
        protected SqlServerConnectionFactory ConnectionFactory { get; private set; }
        protected SqlServerConnectionFactory MasterDbConnectionFactory { get; private set; }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            ProgressReporter.WriteProgress(ProgressType.Verbose, "Database: " + DatabaseName);
        }
    }
}
