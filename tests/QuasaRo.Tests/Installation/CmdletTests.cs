using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Management.Automation;
using System.Reflection;
using EPiServer.Install;
using QuasaRo.Installation.Common;
using QuasaRo.Tests.SqlServer;
using Xunit;

namespace QuasaRo.Tests.Installation
{
    /// <summary>The installer's cmdlets as the Deployment Center host runs them, on temporary folders and the SQL Server stand-in.</summary>
    public class CmdletTests : IClassFixture<SqlServerFixture>, IDisposable
    {
        readonly string _server;
        readonly string _database = "Install" + Guid.NewGuid().ToString("N");
        readonly string _folder = Path.Combine(Path.GetTempPath(), "install-" + Guid.NewGuid().ToString("N"));

        public CmdletTests(SqlServerFixture sql)
        {
            _server = new SqlConnectionStringBuilder(sql.ConnectionString).DataSource;
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        static void Run(PSCmdlet cmdlet)
        {
            try
            {
                cmdlet.GetType().GetMethod("ProcessRecord", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cmdlet, null);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        T Database<T>(T cmdlet) where T : DatabaseCmdletBase
        {
            cmdlet.SqlServerName = _server;
            cmdlet.DatabaseName = _database;
            cmdlet.LoginName = "sa";
            cmdlet.LoginPassword = "sa";
            return cmdlet;
        }

        object Scalar(string sql)
        {
            using (var connection = new SqlConnection("Data Source=" + _server + ";Initial Catalog=" + _database + ";User ID=sa;Password=sa;Encrypt=false"))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        /// <summary>The core's schema scripts (005's, as files in a temporary folder), run by Execute-EPiSqlSvrMergeScript.</summary>
        void CreateSchema()
        {
            var scripts = Directory.CreateDirectory(Path.Combine(_folder, "script")).FullName;
            var assembly = typeof(QuasaRo.Core.DataAccess.DatabaseSchemeUpdater).Assembly;
            foreach (var name in assembly.GetManifestResourceNames())
                if (name.StartsWith("QuasaRo.Core.DataAccess.script.") && name.EndsWith(".sql"))
                    using (var stream = assembly.GetManifestResourceStream(name))
                    using (var file = File.Create(Path.Combine(scripts, name.Substring(31))))
                        stream.CopyTo(file);
            Run(Database(new ExecuteEPiSqlMergeScriptCmdlet { ScriptPath = scripts }));
        }

        [Fact]
        public void ExecuteEPiSqlSvrMergeScript_creates_the_core_schema()
        {
            CreateSchema();

            Assert.Equal(0, Scalar("SELECT COUNT(*) FROM ClientIdentities"));
        }

        [Fact]
        public void ExecuteEPiSqlSvrMergeScript_keeps_nothing_of_a_failing_folder()
        {
            File.WriteAllText(Path.Combine(_folder, "1.sql"), "CREATE TABLE Kept (Id int NOT NULL)\nGO\nINSERT INTO Kept (Id) VALUES (1)");
            File.WriteAllText(Path.Combine(_folder, "2.sql"), "INSERT INTO Missing (Id) VALUES (1)");

            var ex = Assert.Throws<ApplicationException>(() => Run(Database(new ExecuteEPiSqlMergeScriptCmdlet { ScriptPath = _folder })));

            Assert.Equal("DbInstallation failed", ex.Message);
            Assert.Equal(DBNull.Value, Scalar("SELECT OBJECT_ID(N'Kept')"));
        }

        [Fact]
        public void AddIvClientIdentity_stores_a_password_hash_and_refuses_another_password()
        {
            CreateSchema();

            Run(Database(new AddClientIdentityCmdlet { Username = "iv4sdk", Password = "secret", AllowImpersonate = true }));
            Run(Database(new AddClientIdentityCmdlet { Username = "iv4sdk", Password = "secret" }));

            Assert.True(PasswordUtil.ValidatePassword("secret", (string)Scalar("SELECT PasswordHash FROM ClientIdentities WHERE Username = 'iv4sdk'")));
            Assert.Equal(true, Scalar("SELECT AllowImpersonate FROM ClientIdentities"));
            Assert.Throws<ApplicationException>(() => Run(Database(new AddClientIdentityCmdlet { Username = "iv4sdk", Password = "other" })));
        }

        [Fact]
        public void SetIvIdentityGlobalRole_replaces_the_role_and_zero_removes_it()
        {
            // the table as the installer writes it ([Identity], GlobalRoleId): the current core schema keys it by
            // ClaimType/ClaimValue instead (see README)
            Scalar("CREATE TABLE GlobalRoleIdentities ([Identity] nvarchar(255) NOT NULL, GlobalRoleId int NOT NULL)");

            Run(Database(new SetIvIdentityGlobalRoleCmdlet { Identity = "admin", GlobalRole = 1 }));
            Run(Database(new SetIvIdentityGlobalRoleCmdlet { Identity = "admin", GlobalRole = 2 }));
            Assert.Equal(2, Scalar("SELECT GlobalRoleId FROM GlobalRoleIdentities WHERE [Identity] = 'admin'"));
            Assert.Equal(1, Scalar("SELECT COUNT(*) FROM GlobalRoleIdentities"));

            Run(Database(new SetIvIdentityGlobalRoleCmdlet { Identity = "admin", GlobalRole = 0 }));
            Assert.Equal(0, Scalar("SELECT COUNT(*) FROM GlobalRoleIdentities"));
        }

        [Fact]
        public void RemoveIvDirectory_removes_a_folder_with_its_files()
        {
            var target = Directory.CreateDirectory(Path.Combine(_folder, "Cores", "Demo", "bin")).Parent.FullName;
            File.WriteAllText(Path.Combine(target, "bin", "QuasaRo.Core.Host.exe.config"), "<configuration />");

            Run(new RemoveIvDirectoryCmdlet { DirectoryPath = target });

            Assert.False(Directory.Exists(target));
            Assert.True(Directory.Exists(Path.Combine(_folder, "Cores")));
        }

        [Fact]
        public void RemoveIvDirectory_with_FailIfNotEmpty_keeps_a_folder_with_files()
        {
            File.WriteAllText(Path.Combine(_folder, "kept.txt"), "x");

            // what Remove-IvDirectory -FailIfNotEmpty calls (the reference assembly's SwitchParameter always reads false)
            Assert.Throws<ApplicationException>(() => new CommonInstallationManager(new InstallationManager()).RemoveDirectory(_folder, true, false, false));
            Assert.True(File.Exists(Path.Combine(_folder, "kept.txt")));
        }

        [Fact]
        public void ExecuteProgram_runs_the_program_in_its_working_directory()
        {
            Run(new ExecuteProgramCmdlet { Executeable = "sh", Arguments = "-c \"echo installed > out.txt\"", WorkingDirectory = _folder });

            Assert.Equal("installed", File.ReadAllText(Path.Combine(_folder, "out.txt")).Trim());
        }

        static string PopulateText(string text, Dictionary<string, string> values)
        {
            // the text Get-PopulatedText writes to the pipeline
            var cmdlet = new GetPopulatedTextCmdlet { Text = text, Dictionary = values };
            try
            {
                return (string)typeof(GetPopulatedTextCmdlet).GetMethod("PopulateText", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cmdlet, null);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        [Fact]
        public void GetPopulatedText_fills_keys_and_xml_encodes()
        {
            var values = new Dictionary<string, string> { { "Db", "a&b" }, { "Port", "23100" } };

            Assert.Equal("<add value=\"a&amp;b\" port=\"23100\" />", PopulateText("<add value=\"${xmlEncode(Db)}\" port=\"${ Port }\" />", values));
            Assert.Equal("[unknown key 'Other'] in text.", Assert.Throws<ApplicationException>(() => PopulateText("${Other}", values)).Message);
        }
    }
}
