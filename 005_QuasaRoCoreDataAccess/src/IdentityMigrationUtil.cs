/*
 * Reports and performs the move of users and roles from the older membership tables (Users, Roles,
 * Memberships, UsersInRoles) into the AspNet identity tables. GetMigrationInfoAsync counts rows on
 * both sides so a caller can compare them before or after RunMigrationAsync. RunMigrationAsync
 * creates the identity schema if AspNetUsers is absent, then empties and refills the identity
 * tables inside one transaction. Every helper opens its own connection from the stored connection
 * string, so the methods share no open state and can be called in any order.
 */
using System;
using System.Data.SqlClient;
using System.Threading.Tasks;
using QuasaRo.Common.Lib.Data;
using QuasaRo.Core.DataAccess.DataPatches;

namespace QuasaRo.Core.DataAccess
{
    public class IdentityMigrationUtil
    {
        private readonly string _connectionString;

        public IdentityMigrationUtil(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// The four counts run one after another, each on a fresh connection; a missing table shows
        /// up as -1 rather than an exception.
        /// </summary>
        public async Task<AuthenticationMigrationInformation> GetMigrationInfoAsync()
        {
            var migrationInformation = new AuthenticationMigrationInformation
            {
                IdentityCatalogInfo = await GetIdentityCatalogInfo(),
                DefaultMembershipCatalogInfo = await GetDefaultMembershipCatalogInfo()
            };
            return migrationInformation;
        }

        private async Task<UserCatalogInfo> GetDefaultMembershipCatalogInfo()
        {
            var catalogInfo = new UserCatalogInfo
            {
                NoOfUsers = await CountItemsInTableAsync("Users"),
                NoOfRoles = await CountItemsInTableAsync("Roles")
            };
            return catalogInfo;
        }

        /// <summary>
        /// The table name goes in as a parameter and is only spliced into dynamic SQL through
        /// QUOTENAME, after object_id confirms it is a user table; otherwise -1 is returned, e.g.
        /// counting "AspNetUsers" before the identity patch gives -1.
        /// </summary>
        private async Task<int> CountItemsInTableAsync(string tableName)
        {
            using (var con = new SqlConnection(_connectionString))
            {
                await con.OpenAsync();
                using (var cmd = con.CreateCommand())
                {
                    cmd.Parameters.AddWithValue("@tableName", tableName);
                    cmd.CommandText = @"
IF NOT exists (select * from dbo.sysobjects where id = object_id(@tableName) and OBJECTPROPERTY(id, N'IsUserTable') = 1)
BEGIN
	SELECT -1
END
ELSE
BEGIN
	DECLARE @sql nvarchar(max) = N'select count(1) from ' + QUOTENAME(@tableName);
	EXEC (@sql);
END
";
                    // Both branches yield an int (the -1 literal or count), so the cast matches
                    // the scalar type.
                    return (int) await cmd.ExecuteScalarAsync();
                }
            }
        }

        private async Task<UserCatalogInfo> GetIdentityCatalogInfo()
        {
            var catalogInfo = new UserCatalogInfo
            {
                NoOfUsers = await CountItemsInTableAsync("AspNetUsers"),
                NoOfRoles = await CountItemsInTableAsync("AspNetRoles")
            };
            return catalogInfo;
        }

        public async Task RunMigrationAsync()
        {
            using (var con = new SqlConnection(_connectionString))
            {
                await con.OpenAsync();
                // The schema patch is applied outside the transaction below, so it stays in place
                // even if the data copy later rolls back.
                if (!SqlUtil.TableExists(con, "dbo", "AspNetUsers"))
                {
                    var identityPatch = new AspNetIdentitySupportDataPatch();
                    identityPatch.Apply(DefaultDataPatchLogger.Default);
                }
                using (var transaction = con.BeginTransaction())
                {
                    try
                    {
                        // Link tables are cleared before AspNetRoles and AspNetUsers, whose rows
                        // they point to; any existing identity data is discarded on each run.
                        await con.ExecuteNonQueryAsync(transaction, "DELETE from AspNetUserRoles");
                        await con.ExecuteNonQueryAsync(transaction, "DELETE from AspNetUserClaims");
                        await con.ExecuteNonQueryAsync(transaction, "DELETE from AspNetUserLogins");
                        await con.ExecuteNonQueryAsync(transaction, "DELETE from AspNetRoles");
                        await con.ExecuteNonQueryAsync(transaction, "DELETE from AspNetUsers");
                        // PasswordHash packs three membership columns with '|' separators, e.g.
                        // Password "abc", format 1, salt "xyz" becomes "abc|1|xyz"; locked-out
                        // users get a lockout end of 9999-01-01, others null.
                        await con.ExecuteNonQueryAsync(transaction, @"
INSERT INTO AspNetUsers(Id,UserName,Email,PasswordHash,
    SecurityStamp,EmailConfirmed,PhoneNumber,PhoneNumberConfirmed,TwoFactorEnabled,
    LockoutEndDateUtc,LockoutEnabled,
    AccessFailedCount,IsApproved,LastLoginDate,LastLockoutDate, Comment,CreationDate)
SELECT u.UserId,u.UserName,m.Email,(m.Password+'|'+CAST(m.PasswordFormat as varchar)+'|'+m.PasswordSalt),
    NewID(),'true',NULL,'false','false',
    (case
    when m.IsLockedOut = 1 then '9999-01-01'
    else  null
    end),'true',
    '0',m.IsApproved,m.LastLoginDate,m.LastLockoutDate,m.Comment,m.CreateDate
FROM [dbo].[Users] u
INNER JOIN [dbo].[Memberships] m ON m.ApplicationId = u.ApplicationId AND u.UserId = m.UserId;
");
                        await con.ExecuteNonQueryAsync(transaction, @"
insert into [dbo].AspNetRoles (Id,Name)
select RoleId, RoleName from [dbo].Roles
");
                        // The join keeps only role links whose user was copied into AspNetUsers
                        // above.
                        await con.ExecuteNonQueryAsync(transaction, @"
insert into [dbo].AspNetUserRoles (UserId,RoleId)
select ur.UserId, ur.RoleId from [dbo].UsersInRoles ur
inner join [dbo].AspNetUsers u on u.Id = ur.UserId
");
                        transaction.Commit();
                    }
                    catch (Exception)
                    {
                        // Any failing statement undoes all deletes and inserts, then the original
                        // exception propagates.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }
    }

    public static class SqlConnectionExtensions
    {
        /// <summary>
        /// A null transaction simply leaves the command unenlisted; returns the affected row count.
        /// </summary>
        public static async Task<int> ExecuteNonQueryAsync(this SqlConnection con, SqlTransaction transaction, string sql)
        {
            using (var cmd = con.CreateCommand())
            {
                if (transaction != null)
                    cmd.Transaction = transaction;
                cmd.CommandText = sql;
                return await cmd.ExecuteNonQueryAsync();
            }
        }
    }

    public class AuthenticationMigrationInformation
    {
        public UserCatalogInfo IdentityCatalogInfo { get; set; }
        public UserCatalogInfo DefaultMembershipCatalogInfo { get; set; }
    }

    public class UserCatalogInfo
    {
        public int NoOfUsers { get; set; }
        public int NoOfRoles { get; set; }
    }
}
