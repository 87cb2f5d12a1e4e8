// Stand-in for System.Web.Providers (the ASP.NET Universal Providers): like the real providers, the
// first use of a connection creates the providers' tables (Applications, Users, Memberships, Roles,
// UsersInRoles) when they are missing.
using System.Collections.Generic;
using System.Data.SqlClient;

namespace System.Web.Providers
{
    internal static class ProviderSchema
    {
        private static readonly HashSet<string> Ensured = new HashSet<string>();

        private static readonly string[] Tables =
        {
            "IF OBJECT_ID(N'dbo.Applications', N'U') IS NULL BEGIN CREATE TABLE dbo.Applications (ApplicationName nvarchar(235) NOT NULL, ApplicationId uniqueidentifier NOT NULL, Description nvarchar(256) NULL, CONSTRAINT PK_Applications PRIMARY KEY (ApplicationId)) END",
            "IF OBJECT_ID(N'dbo.Users', N'U') IS NULL BEGIN CREATE TABLE dbo.Users (ApplicationId uniqueidentifier NOT NULL, UserId uniqueidentifier NOT NULL, UserName nvarchar(50) NOT NULL, IsAnonymous bit NOT NULL, LastActivityDate datetime NOT NULL, CONSTRAINT PK_Users PRIMARY KEY (UserId)) END",
            "IF OBJECT_ID(N'dbo.Memberships', N'U') IS NULL BEGIN CREATE TABLE dbo.Memberships (ApplicationId uniqueidentifier NOT NULL, UserId uniqueidentifier NOT NULL, Password nvarchar(128) NOT NULL, PasswordFormat int NOT NULL, PasswordSalt nvarchar(128) NOT NULL, Email nvarchar(256) NULL, PasswordQuestion nvarchar(256) NULL, PasswordAnswer nvarchar(128) NULL, IsApproved bit NOT NULL, IsLockedOut bit NOT NULL, CreateDate datetime NOT NULL, LastLoginDate datetime NOT NULL, LastPasswordChangedDate datetime NOT NULL, LastLockoutDate datetime NOT NULL, FailedPasswordAttemptCount int NOT NULL, FailedPasswordAttemptWindowStart datetime NOT NULL, FailedPasswordAnswerAttemptCount int NOT NULL, FailedPasswordAnswerAttemptWindowsStart datetime NOT NULL, Comment nvarchar(256) NULL, CONSTRAINT PK_Memberships PRIMARY KEY (UserId)) END",
            "IF OBJECT_ID(N'dbo.Roles', N'U') IS NULL BEGIN CREATE TABLE dbo.Roles (ApplicationId uniqueidentifier NOT NULL, RoleId uniqueidentifier NOT NULL, RoleName nvarchar(256) NOT NULL, Description nvarchar(256) NULL, CONSTRAINT PK_Roles PRIMARY KEY (RoleId)) END",
            "IF OBJECT_ID(N'dbo.UsersInRoles', N'U') IS NULL BEGIN CREATE TABLE dbo.UsersInRoles (UserId uniqueidentifier NOT NULL, RoleId uniqueidentifier NOT NULL, CONSTRAINT PK_UsersInRoles PRIMARY KEY (UserId, RoleId)) END",
        };

        public static SqlConnection Open(string connectionString)
        {
            var con = new SqlConnection(connectionString);
            con.Open();
            lock (Ensured)
            {
                if (Ensured.Add(connectionString))
                {
                    foreach (var sql in Tables)
                    {
                        using (var cmd = new SqlCommand(sql, con)) cmd.ExecuteNonQuery();
                    }
                }
            }
            return con;
        }

        public static SqlCommand Command(SqlConnection con, string sql, params object[] nameValues)
        {
            var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < nameValues.Length; i += 2)
                cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1] ?? DBNull.Value);
            return cmd;
        }

        public static Guid GetOrCreateApplicationId(SqlConnection con, string applicationName)
        {
            var id = Command(con, "SELECT ApplicationId FROM Applications WHERE ApplicationName=@n", "@n", applicationName).ExecuteScalar();
            if (id != null && id != DBNull.Value) return (Guid)id;
            var newId = Guid.NewGuid();
            Command(con, "INSERT INTO Applications(ApplicationName, ApplicationId) VALUES(@n, @id)", "@n", applicationName, "@id", newId).ExecuteNonQuery();
            return newId;
        }
    }
}
