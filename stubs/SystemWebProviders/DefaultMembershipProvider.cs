// Stand-in for System.Web.Providers.DefaultMembershipProvider (the ASP.NET Universal Providers),
// which no registry serves. It keeps users in the Universal Providers tables (Applications, Users,
// Memberships) of the connection named by connectionStringName and stores passwords as the real
// provider does: format 0 clear, 1 salted hash with Membership.HashAlgorithmType (a keyed algorithm
// such as HMACSHA256 takes the salt as its key), base64. Only the members callers use.
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Provider;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using System.Web.Security;

namespace System.Web.Providers
{
    public class DefaultMembershipProvider : MembershipProvider
    {
        private string _connectionString;
        private MembershipPasswordFormat _passwordFormat = MembershipPasswordFormat.Hashed;
        private bool _enablePasswordReset = true;
        private bool _requiresUniqueEmail;
        private int _minRequiredPasswordLength = 6;
        private int _minRequiredNonAlphanumericCharacters;
        private int _maxInvalidPasswordAttempts = 5;

        public override string ApplicationName { get; set; }

        public override void Initialize(string name, NameValueCollection config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (string.IsNullOrEmpty(name)) name = "DefaultMembershipProvider";
            base.Initialize(name, config);

            ApplicationName = config["applicationName"] ?? System.Web.Hosting.HostingEnvironment.ApplicationVirtualPath ?? "/";
            var connectionStringName = config["connectionStringName"];
            var settings = connectionStringName == null ? null : ConfigurationManager.ConnectionStrings[connectionStringName];
            if (settings == null) throw new ProviderException("The connection string '" + connectionStringName + "' was not found.");
            _connectionString = settings.ConnectionString;

            if (config["passwordFormat"] != null) _passwordFormat = (MembershipPasswordFormat)Enum.Parse(typeof(MembershipPasswordFormat), config["passwordFormat"], true);
            if (config["enablePasswordReset"] != null) _enablePasswordReset = bool.Parse(config["enablePasswordReset"]);
            if (config["requiresUniqueEmail"] != null) _requiresUniqueEmail = bool.Parse(config["requiresUniqueEmail"]);
            if (config["minRequiredPasswordLength"] != null) _minRequiredPasswordLength = int.Parse(config["minRequiredPasswordLength"]);
            if (config["minRequiredNonalphanumericCharacters"] != null) _minRequiredNonAlphanumericCharacters = int.Parse(config["minRequiredNonalphanumericCharacters"]);
            if (config["maxInvalidPasswordAttempts"] != null) _maxInvalidPasswordAttempts = int.Parse(config["maxInvalidPasswordAttempts"]);
        }

        public override bool EnablePasswordReset => _enablePasswordReset;
        public override bool EnablePasswordRetrieval => false;
        public override bool RequiresQuestionAndAnswer => false;
        public override bool RequiresUniqueEmail => _requiresUniqueEmail;
        public override int MaxInvalidPasswordAttempts => _maxInvalidPasswordAttempts;
        public override int PasswordAttemptWindow => 10;
        public override MembershipPasswordFormat PasswordFormat => _passwordFormat;
        public override int MinRequiredPasswordLength => _minRequiredPasswordLength;
        public override int MinRequiredNonAlphanumericCharacters => _minRequiredNonAlphanumericCharacters;
        public override string PasswordStrengthRegularExpression => string.Empty;

        private string EncodePassword(string pass, int passwordFormat, string salt)
        {
            if (passwordFormat == 0) return pass;
            if (passwordFormat != 1) throw new ProviderException("Encrypted passwords are not supported.");

            byte[] passBytes = Encoding.Unicode.GetBytes(pass);
            byte[] saltBytes = Convert.FromBase64String(salt);
            using (var algorithm = HashAlgorithm.Create(Membership.HashAlgorithmType))
            {
                var keyed = algorithm as KeyedHashAlgorithm;
                if (keyed != null)
                {
                    var key = new byte[keyed.Key.Length];
                    for (int i = 0; i < key.Length; i += saltBytes.Length)
                        Buffer.BlockCopy(saltBytes, 0, key, i, Math.Min(saltBytes.Length, key.Length - i));
                    keyed.Key = key;
                    return Convert.ToBase64String(keyed.ComputeHash(passBytes));
                }
                var all = new byte[saltBytes.Length + passBytes.Length];
                Buffer.BlockCopy(saltBytes, 0, all, 0, saltBytes.Length);
                Buffer.BlockCopy(passBytes, 0, all, saltBytes.Length, passBytes.Length);
                return Convert.ToBase64String(algorithm.ComputeHash(all));
            }
        }

        private static string NewSalt()
        {
            var salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            return Convert.ToBase64String(salt);
        }

        private SqlConnection Open()
        {
            return ProviderSchema.Open(_connectionString);
        }

        private static SqlCommand Command(SqlConnection con, string sql, params object[] nameValues)
        {
            return ProviderSchema.Command(con, sql, nameValues);
        }

        private const string SelectUser = "SELECT u.UserId,u.UserName,m.Email,m.PasswordQuestion,m.Comment,m.IsApproved,m.IsLockedOut,m.CreateDate,m.LastLoginDate,u.LastActivityDate,m.LastPasswordChangedDate,m.LastLockoutDate,m.Password,m.PasswordFormat,m.PasswordSalt,m.FailedPasswordAttemptCount FROM Users u INNER JOIN Memberships m ON m.UserId=u.UserId INNER JOIN Applications a ON a.ApplicationId=u.ApplicationId WHERE a.ApplicationName=@app";

        private class UserRow
        {
            public MembershipUser User;
            public string Password;
            public int Format;
            public string Salt;
            public int FailedAttempts;
        }

        private UserRow ReadUser(SqlConnection con, string where, params object[] nameValues)
        {
            var args = new object[nameValues.Length + 2];
            args[0] = "@app";
            args[1] = ApplicationName;
            Array.Copy(nameValues, 0, args, 2, nameValues.Length);
            using (var reader = Command(con, SelectUser + " AND " + where, args).ExecuteReader())
            {
                if (!reader.Read()) return null;
                return ToRow(reader);
            }
        }

        private UserRow ToRow(SqlDataReader r)
        {
            Func<int, DateTime> date = i => r.IsDBNull(i) ? DateTime.MinValue : r.GetDateTime(i);
            return new UserRow
            {
                User = new MembershipUser(Name, r.GetString(1), r.GetGuid(0), r.IsDBNull(2) ? null : r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3),
                    r.IsDBNull(4) ? null : r.GetString(4), r.GetBoolean(5), r.GetBoolean(6), date(7), date(8), date(9), date(10), date(11)),
                Password = r.GetString(12),
                Format = r.GetInt32(13),
                Salt = r.GetString(14),
                FailedAttempts = r.IsDBNull(15) ? 0 : r.GetInt32(15),
            };
        }

        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer,
            bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            if (string.IsNullOrWhiteSpace(username) || username.Contains(",")) { status = MembershipCreateStatus.InvalidUserName; return null; }
            if (password == null || password.Length < MinRequiredPasswordLength) { status = MembershipCreateStatus.InvalidPassword; return null; }
            if (providerUserKey != null && !(providerUserKey is Guid)) { status = MembershipCreateStatus.InvalidProviderUserKey; return null; }

            using (var con = Open())
            {
                if (ReadUser(con, "u.UserName=@name", "@name", username) != null) { status = MembershipCreateStatus.DuplicateUserName; return null; }
                if (RequiresUniqueEmail && ReadUser(con, "m.Email=@email", "@email", email) != null) { status = MembershipCreateStatus.DuplicateEmail; return null; }

                var applicationId = ProviderSchema.GetOrCreateApplicationId(con, ApplicationName);
                var userId = (Guid?)providerUserKey ?? Guid.NewGuid();
                var now = DateTime.UtcNow;
                var format = (int)PasswordFormat;
                var salt = NewSalt();
                Command(con, "INSERT INTO Users(ApplicationId,UserId,UserName,IsAnonymous,LastActivityDate) VALUES(@app,@id,@name,0,@now)",
                    "@app", applicationId, "@id", userId, "@name", username, "@now", now).ExecuteNonQuery();
                Command(con, "INSERT INTO Memberships(ApplicationId,UserId,Password,PasswordFormat,PasswordSalt,Email,PasswordQuestion,PasswordAnswer,IsApproved,IsLockedOut,CreateDate,LastLoginDate,LastPasswordChangedDate,LastLockoutDate,FailedPasswordAttemptCount,FailedPasswordAttemptWindowStart,FailedPasswordAnswerAttemptCount,FailedPasswordAnswerAttemptWindowsStart) " +
                             "VALUES(@app,@id,@pw,@format,@salt,@email,@q,@a,@approved,0,@now,@now,@now,@min,0,@min,0,@min)",
                    "@app", applicationId, "@id", userId, "@pw", EncodePassword(password, format, salt), "@format", format, "@salt", salt, "@email", email,
                    "@q", passwordQuestion, "@a", passwordAnswer, "@approved", isApproved, "@now", now, "@min", new DateTime(1754, 1, 1)).ExecuteNonQuery();
                status = MembershipCreateStatus.Success;
                return ReadUser(con, "u.UserId=@id", "@id", userId).User;
            }
        }

        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            using (var con = Open())
            {
                return ReadUser(con, "u.UserName=@name", "@name", username)?.User;
            }
        }

        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            if (!(providerUserKey is Guid)) return null;
            using (var con = Open())
            {
                return ReadUser(con, "u.UserId=@id", "@id", providerUserKey)?.User;
            }
        }

        public override string GetUserNameByEmail(string email)
        {
            using (var con = Open())
            {
                return ReadUser(con, "m.Email=@email", "@email", email)?.User.UserName;
            }
        }

        /// <summary>
        /// A wrong password counts towards MaxInvalidPasswordAttempts, after which the user is locked out.
        /// </summary>
        public override bool ValidateUser(string username, string password)
        {
            using (var con = Open())
            {
                var row = ReadUser(con, "u.UserName=@name", "@name", username);
                if (row == null || !row.User.IsApproved || row.User.IsLockedOut) return false;
                var userId = (Guid)row.User.ProviderUserKey;
                if (string.Equals(EncodePassword(password ?? string.Empty, row.Format, row.Salt), row.Password, StringComparison.Ordinal))
                {
                    Command(con, "UPDATE Memberships SET LastLoginDate=@now, FailedPasswordAttemptCount=0 WHERE UserId=@id", "@now", DateTime.UtcNow, "@id", userId).ExecuteNonQuery();
                    return true;
                }
                var failed = row.FailedAttempts + 1;
                var lockedOut = failed >= MaxInvalidPasswordAttempts;
                Command(con, "UPDATE Memberships SET FailedPasswordAttemptCount=@failed, IsLockedOut=@locked, LastLockoutDate=CASE WHEN @locked=1 THEN @now ELSE LastLockoutDate END WHERE UserId=@id",
                    "@failed", failed, "@locked", lockedOut, "@now", DateTime.UtcNow, "@id", userId).ExecuteNonQuery();
                return false;
            }
        }

        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            if (newPassword == null || newPassword.Length < MinRequiredPasswordLength) return false;
            if (!ValidateUser(username, oldPassword)) return false;
            SetPassword(username, newPassword);
            return true;
        }

        private void SetPassword(string username, string newPassword)
        {
            using (var con = Open())
            {
                var row = ReadUser(con, "u.UserName=@name", "@name", username);
                var format = (int)PasswordFormat;
                var salt = NewSalt();
                Command(con, "UPDATE Memberships SET Password=@pw, PasswordFormat=@format, PasswordSalt=@salt, LastPasswordChangedDate=@now WHERE UserId=@id",
                    "@pw", EncodePassword(newPassword, format, salt), "@format", format, "@salt", salt, "@now", DateTime.UtcNow, "@id", row.User.ProviderUserKey).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets and returns a new random password; the answer is not checked (RequiresQuestionAndAnswer is false).
        /// </summary>
        public override string ResetPassword(string username, string answer)
        {
            if (!EnablePasswordReset) throw new NotSupportedException("Password reset is not enabled.");
            if (GetUser(username, false) == null) throw new ProviderException("The user was not found.");
            var newPassword = Membership.GeneratePassword(Math.Max(MinRequiredPasswordLength, 14), Math.Max(MinRequiredNonAlphanumericCharacters, 1));
            SetPassword(username, newPassword);
            return newPassword;
        }

        public override void UpdateUser(MembershipUser user)
        {
            using (var con = Open())
            {
                Command(con, "UPDATE Memberships SET Email=@email, Comment=@comment, IsApproved=@approved WHERE UserId=@id",
                    "@email", user.Email, "@comment", user.Comment, "@approved", user.IsApproved, "@id", user.ProviderUserKey).ExecuteNonQuery();
            }
        }

        public override bool UnlockUser(string userName)
        {
            using (var con = Open())
            {
                var row = ReadUser(con, "u.UserName=@name", "@name", userName);
                if (row == null) return false;
                Command(con, "UPDATE Memberships SET IsLockedOut=0, FailedPasswordAttemptCount=0 WHERE UserId=@id", "@id", row.User.ProviderUserKey).ExecuteNonQuery();
                return true;
            }
        }

        public override bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            using (var con = Open())
            {
                var row = ReadUser(con, "u.UserName=@name", "@name", username);
                if (row == null) return false;
                Command(con, "DELETE FROM UsersInRoles WHERE UserId=@id", "@id", row.User.ProviderUserKey).ExecuteNonQuery();
                Command(con, "DELETE FROM Memberships WHERE UserId=@id", "@id", row.User.ProviderUserKey).ExecuteNonQuery();
                Command(con, "DELETE FROM Users WHERE UserId=@id", "@id", row.User.ProviderUserKey).ExecuteNonQuery();
                return true;
            }
        }

        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            var users = new MembershipUserCollection();
            var all = new System.Collections.Generic.List<MembershipUser>();
            using (var con = Open())
            using (var reader = Command(con, SelectUser + " ORDER BY u.UserName", "@app", ApplicationName).ExecuteReader())
            {
                while (reader.Read()) all.Add(ToRow(reader).User);
            }
            totalRecords = all.Count;
            for (int i = pageIndex * pageSize; i < Math.Min(all.Count, (pageIndex + 1) * pageSize); i++) users.Add(all[i]);
            return users;
        }

        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer) { throw new NotSupportedException(); }
        public override string GetPassword(string username, string answer) { throw new NotSupportedException(); }
        public override int GetNumberOfUsersOnline() { throw new NotSupportedException(); }
        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
    }
}
