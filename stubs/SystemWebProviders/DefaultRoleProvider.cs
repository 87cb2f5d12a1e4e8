// Stand-in for System.Web.Providers.DefaultRoleProvider (the ASP.NET Universal Providers), which no
// registry serves: roles in the Roles and UsersInRoles tables (users in Users) of the connection named
// by connectionStringName. Only the members callers use.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Provider;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Security;

namespace System.Web.Providers
{
    public class DefaultRoleProvider : RoleProvider
    {
        private string _connectionString;

        public override string ApplicationName { get; set; }

        public override void Initialize(string name, NameValueCollection config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (string.IsNullOrEmpty(name)) name = "DefaultRoleProvider";
            base.Initialize(name, config);
            ApplicationName = config["applicationName"] ?? System.Web.Hosting.HostingEnvironment.ApplicationVirtualPath ?? "/";
            var connectionStringName = config["connectionStringName"];
            var settings = connectionStringName == null ? null : ConfigurationManager.ConnectionStrings[connectionStringName];
            if (settings == null) throw new ProviderException("The connection string '" + connectionStringName + "' was not found.");
            _connectionString = settings.ConnectionString;
        }

        private const string AppFilter = " INNER JOIN Applications a ON a.ApplicationId=r.ApplicationId WHERE a.ApplicationName=@app";

        private string[] Names(string sql, params object[] nameValues)
        {
            var result = new List<string>();
            using (var con = ProviderSchema.Open(_connectionString))
            using (var reader = ProviderSchema.Command(con, sql, new object[] { "@app", ApplicationName }.Concat(nameValues).ToArray()).ExecuteReader())
            {
                while (reader.Read()) result.Add(reader.GetString(0));
            }
            return result.ToArray();
        }

        private Guid? RoleId(SqlConnection con, string roleName)
        {
            var id = ProviderSchema.Command(con, "SELECT r.RoleId FROM Roles r" + AppFilter + " AND r.RoleName=@role", "@app", ApplicationName, "@role", roleName).ExecuteScalar();
            return id == null || id == DBNull.Value ? (Guid?)null : (Guid)id;
        }

        private Guid? UserId(SqlConnection con, string userName)
        {
            var id = ProviderSchema.Command(con, "SELECT u.UserId FROM Users u INNER JOIN Applications a ON a.ApplicationId=u.ApplicationId WHERE a.ApplicationName=@app AND u.UserName=@user", "@app", ApplicationName, "@user", userName).ExecuteScalar();
            return id == null || id == DBNull.Value ? (Guid?)null : (Guid)id;
        }

        public override string[] GetAllRoles()
        {
            return Names("SELECT r.RoleName FROM Roles r" + AppFilter + " ORDER BY r.RoleName");
        }

        public override string[] GetRolesForUser(string username)
        {
            return Names("SELECT r.RoleName FROM Roles r INNER JOIN UsersInRoles ur ON ur.RoleId=r.RoleId INNER JOIN Users u ON u.UserId=ur.UserId" + AppFilter + " AND u.UserName=@user ORDER BY r.RoleName", "@user", username);
        }

        public override string[] GetUsersInRole(string roleName)
        {
            return Names("SELECT u.UserName FROM Roles r INNER JOIN UsersInRoles ur ON ur.RoleId=r.RoleId INNER JOIN Users u ON u.UserId=ur.UserId" + AppFilter + " AND r.RoleName=@role ORDER BY u.UserName", "@role", roleName);
        }

        public override bool IsUserInRole(string username, string roleName)
        {
            return GetRolesForUser(username).Contains(roleName, StringComparer.OrdinalIgnoreCase);
        }

        public override bool RoleExists(string roleName)
        {
            using (var con = ProviderSchema.Open(_connectionString)) return RoleId(con, roleName) != null;
        }

        public override void CreateRole(string roleName)
        {
            using (var con = ProviderSchema.Open(_connectionString))
            {
                if (RoleId(con, roleName) != null) throw new ProviderException("The role '" + roleName + "' already exists.");
                var applicationId = ProviderSchema.GetOrCreateApplicationId(con, ApplicationName);
                ProviderSchema.Command(con, "INSERT INTO Roles(ApplicationId, RoleId, RoleName) VALUES(@appId, @id, @role)", "@appId", applicationId, "@id", Guid.NewGuid(), "@role", roleName).ExecuteNonQuery();
            }
        }

        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            using (var con = ProviderSchema.Open(_connectionString))
            {
                var id = RoleId(con, roleName);
                if (id == null) return false;
                if (throwOnPopulatedRole && GetUsersInRole(roleName).Length > 0) throw new ProviderException("The role '" + roleName + "' has members.");
                ProviderSchema.Command(con, "DELETE FROM UsersInRoles WHERE RoleId=@id", "@id", id).ExecuteNonQuery();
                ProviderSchema.Command(con, "DELETE FROM Roles WHERE RoleId=@id", "@id", id).ExecuteNonQuery();
                return true;
            }
        }

        public override void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
            using (var con = ProviderSchema.Open(_connectionString))
            {
                foreach (var userId in usernames.Select(u => UserId(con, u) ?? throw new ProviderException("The user '" + u + "' was not found.")))
                foreach (var roleId in roleNames.Select(r => RoleId(con, r) ?? throw new ProviderException("The role '" + r + "' was not found.")))
                {
                    ProviderSchema.Command(con, "INSERT INTO UsersInRoles(UserId, RoleId) VALUES(@user, @role)", "@user", userId, "@role", roleId).ExecuteNonQuery();
                }
            }
        }

        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
        {
            using (var con = ProviderSchema.Open(_connectionString))
            {
                foreach (var userId in usernames.Select(u => UserId(con, u)).Where(id => id != null))
                foreach (var roleId in roleNames.Select(r => RoleId(con, r)).Where(id => id != null))
                {
                    ProviderSchema.Command(con, "DELETE FROM UsersInRoles WHERE UserId=@user AND RoleId=@role", "@user", userId, "@role", roleId).ExecuteNonQuery();
                }
            }
        }

        public override string[] FindUsersInRole(string roleName, string usernameToMatch) { throw new NotSupportedException(); }
    }
}
