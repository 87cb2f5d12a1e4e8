/*
 * Reuses DefaultMembershipProvider for reads, checks credentials with its own parameterised SQL
 * query, and rejects each overridden write method with NotSupportedException. ValidateUser only
 * reads: it loads the stored password, its format and salt, and the approval and lock flags for
 * the user in the configured application, then compares the encoded input with the stored value.
 * Initialize must run first, since it captures the connection string the query uses.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Providers;
using System.Web.Security;
using QuasaRo.Common.Lib.Reflection;

namespace QuasaRo.Web.Security
{
    public class ReadOnlyDefaultMembershipProvider : DefaultMembershipProvider
    {
        private string _connectionString;

        public override void Initialize(string name, NameValueCollection config)
        {
            var connectionStringName = config["connectionStringName"];
            if ( string.IsNullOrWhiteSpace( connectionStringName ) )
            {
                throw new ConfigurationErrorsException( "Missing attribute connectionStringName" );
            }
            // Looking the connection string up here makes a missing entry fail during Initialize
            // rather than at the first ValidateUser.
            var cs = ConfigurationManager.ConnectionStrings[connectionStringName];
            if(cs == null)
            {
                throw new ConfigurationErrorsException( "Missing connectionString with name '" + connectionStringName + "'" );
            }
            _connectionString = cs.ConnectionString;
            base.Initialize( name, config );
        }


        public override bool ValidateUser(string username, string password)
        {
            // Both inputs are trimmed in place. A password must be 1 to 128 characters and a user
            // name 1 to 256 with no comma; otherwise false is returned without touching the
            // database.
            if (!ValidateParameter(ref password, true, true, false /* checkForCommas */, 128))
                return false;

            if (!ValidateParameter(ref username, true, true, true /* checkForCommas */, 256))
                return false;
            using ( var conn = new SqlConnection(_connectionString))
            {
                conn.Open();

                var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT m.Password,m.PasswordFormat,m.PasswordSalt,m.IsApproved,m.IsLockedOut\r\nFROM Memberships m\r\nINNER JOIN Users u on m.UserId=u.UserId\r\nINNER JOIN Applications a on m.ApplicationId=a.ApplicationId\r\nWHERE a.ApplicationName=@applicationName AND u.UserName=@userName";
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Parameters.AddWithValue( "@applicationName", ApplicationName );
                cmd.Parameters.AddWithValue( "@userName", username );

                // Only the first row is read; with no row for this application and user name, the
                // method returns false.
                using ( var reader = cmd.ExecuteReader( System.Data.CommandBehavior.SingleRow ) )
                {
                    if ( reader.Read() )
                    {
                        var passwordFromDb = reader.GetString( 0 );
                        var format = reader.GetInt32( 1 );
                        var salt = reader.GetString( 2 );
                        var isApproved = reader.GetBoolean( 3 );
                        var isLockedOut = reader.GetBoolean( 4 );
                        // An unapproved or locked-out user fails even with the right password.
                        if ( !isApproved || isLockedOut )
                            return false;
                        // The input is encoded with the stored format and salt and compared
                        // ordinally, so only an exact match of the encoded strings succeeds.
                        return String.Compare( EncodePassword( password, format, salt ), passwordFromDb, StringComparison.Ordinal) == 0;
                    }
                }
            }
            return false;
        }

        private string EncodePassword( string pass, int passwordFormat, string salt )
        {
            // Calls DefaultMembershipProvider's EncodePassword by name through ReflectionUtil. A
            // result that isn't a string becomes null, which then fails the comparison in
            // ValidateUser.
            return ReflectionUtil.InvokeMethod( typeof( DefaultMembershipProvider ), "EncodePassword", this, new object[] {pass, passwordFormat, salt} ) as string;
        }

        /// <summary>
        /// A null value returns the opposite of checkForNull; otherwise the trimmed value must pass
        /// each enabled check, and a maxSize of zero or less turns off the length limit. For
        /// example, "  bob  " becomes "bob", whose length of 3 passes a 256 limit.
        /// </summary>
        internal static bool ValidateParameter(ref string param, bool checkForNull, bool checkIfEmpty, bool checkForCommas, int maxSize)
        {
            if ( param == null )
            {
                return !checkForNull;
            }

            param = param.Trim();
            return ((!checkIfEmpty || (param.Length >= 1)) && ((maxSize <= 0) || (param.Length <= maxSize))) && ((!checkForCommas || !param.Contains(",")));
        }

        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            // Each overridden write method throws NotSupportedException before doing any work.
            throw new NotSupportedException( "Readonly membership provider does not allow writable methods" );
        }

        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion,
                                                             string newPasswordAnswer)
        {
            throw new NotSupportedException( "Readonly membership provider does not allow writable methods" );
        }

        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion,
                                                  string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            throw new NotSupportedException( "Readonly membership provider does not allow writable methods" );
        }

        public override string ResetPassword(string username, string answer)
        {
            throw new NotSupportedException( "Readonly membership provider does not allow writable methods" );
        }

        public override bool UnlockUser(string userName)
        {
            throw new NotSupportedException( "Readonly membership provider does not allow writable methods" );
        }

        public override void UpdateUser(MembershipUser user)
        {
            throw new NotSupportedException( "Readonly membership provider does not allow writable methods" );
        }
    }
}
