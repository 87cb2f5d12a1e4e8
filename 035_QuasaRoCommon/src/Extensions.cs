using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Security;
using QuasaRo.Common.Configuration;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Lib.Collections;
using QuasaRo.Common.Lib.Collections.Generic;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Common.Lib.Logging;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Common.Security;
using Microsoft.CSharp.RuntimeBinder;

// IF YOU CREATE TYPE THAT BELONGS TO NAMESPACE CREATED FOR ANOTHER PROGECT THAN THIS FILE SHOULD RESIDE
// IT HAS TO BE IN NEW FILE NAMED AFTER TYPE'S NAME IN NAMESPACE CORRESPONDING TO PROJECT IN WHICH YOU CREATED IT
// GENERIC EXTENSIONS GO HERE

#if QUASARO_LEGACY_WEB_TWINS // older twin of a QuasaRo.Common.Web (038) class, built there
namespace QuasaRo.Common
{
    public static class P3PUtil
    {
        /// <summary>
        /// Adds P3P header with given policy reference value (i.e. relative path to policy xml file).
        /// </summary>
        /// <param name="response"></param>
        /// <param name="policyRef">Relative path to p3p xml file, defaults to /w3c/p3p.xml</param>
        public static void AddP3PHeader( HttpResponse response, string policyRef = "/w3c/p3p.xml" )
        {
            response.AddHeader( "P3P", "policyref=\"" + policyRef + "\", CP=\"NOI ADM DEV PSAi COM NAV OUR OTRo STP IND DEM\"" );
        }
    }
}

namespace QuasaRo.Common.Web.Modules
{
    /// <summary>
    /// Module that attempts to add P3P header on all responses that create cookies.
    /// </summary>
    public class P3PModule : IHttpModule
    {
        private static readonly ILog Log = LogManager.GetLogger( typeof( P3PModule ) );

        /// <summary>
        /// Not implemented
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Registers handler to the EndRequest event
        /// </summary>
        /// <param name="app"></param>
        public void Init( HttpApplication app )
        {
            // The handler is attached to EndRequest; the header must be added before headers are
            // sent.
            app.EndRequest += app_EndRequest;
        }

        /// <summary>
        /// Adds P3P header if cookies were added to response
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void app_EndRequest( object sender, EventArgs e )
        {
            try
            {
                // HttpContext.Current is used instead of the sender, so this runs only on the
                // request thread.
                if( HttpContext.Current.Response.Cookies.Count > 0 )
                {
                    P3PUtil.AddP3PHeader( HttpContext.Current.Response );
                }
            }
            catch( HttpException ex )
            {
                Log.Debug( "Couldn't add P3P header", ex );
            }
        }
    }
}
#endif

namespace QuasaRo.Common.Security
{
    /// <summary>
    /// HMAC authentication helpers
    /// </summary>
    [Obsolete( "Not used anymore. Will be removed in next major release" )]
    public static class AuthTokenUtil
    {
        private static readonly ILog Log = LogManager.GetLogger( typeof( AuthTokenUtil ) );

        /// <summary>
        /// Native C# implementation of the mechanism used in PHP to encrypt a string that later can be decrypted the normal way.
        /// </summary>
        /// <param name="token"></param>
        /// <param name="secret"></param>
        /// <param name="salt"></param>
        /// <returns></returns>
        public static string Encrypt( AuthToken token, string secret, string salt )
        {
            return Encrypt( TokenToString( token ), secret, salt );
        }

        /// <summary>
        /// Encrypts a string using 256 bit AES. Looks gnarly ugly but it does the job.
        /// Generates different results on every run for the same data.
        /// </summary>
        /// <param name="message">The string to encrypt.</param>
        /// <param name="secret">Secret that will be prepended with salt to encode the auth data</param>
        /// <param name="salt">Salt that will be prepended to the secret to encode the auth data</param>
        /// <returns>The encrypted and encoded string data</returns>
        private static string Encrypt( string message, string secret, string salt )
        {
            string ret;
            RijndaelManaged crypto = null;
            try
            {
                crypto = GetCrypto( secret, salt );
                var enc = crypto.CreateEncryptor( crypto.Key, crypto.IV );
                using( var ms = new MemoryStream() )
                {
                    // The token layout is a 4-byte IV length, the IV itself, then the AES
                    // ciphertext; Decrypt reads it back in the same order through ReadByteArray.
                    // With the default 16-byte IV the prefix is 16 and the ciphertext starts at
                    // offset 20.
                    ms.Write( BitConverter.GetBytes( crypto.IV.Length ), 0, 4 );
                    // The IV is not set here, so each call uses the random IV that RijndaelManaged
                    // generated; that is why the same input encrypts differently every time and
                    // why the IV must travel with the data.
                    ms.Write( crypto.IV, 0, crypto.IV.Length );
                    using( var cs = new CryptoStream( ms, enc, CryptoStreamMode.Write ) )
                    {
                        using( var sw = new StreamWriter( cs ) )
                        {
                            sw.Write( message );
                        }
                    }
                    // Read the buffer only after the CryptoStream is disposed, because disposing
                    // flushes the final padded block; reading earlier would lose the tail of the
                    // message.
                    ret = Convert.ToBase64String( ms.ToArray() );
                }
            }
            finally
            {
                // Clear releases the key material even when encryption throws.
                crypto?.Clear();
            }

            return ret;
        }

        /// <summary>
        /// Converts the token to query string
        /// </summary>
        /// <returns>Query string </returns>
        private static string TokenToString( AuthToken token )
        {
            // The timestamp is always written; empty username, password and act-as values are left
            // out, so they decode as null rather than empty.
            var d = new Dictionary<string, string> { { "t", token.TimeStamp.Ticks.ToString() } };
            if( !string.IsNullOrEmpty( token.Username ) )
                d.Add( "u", token.Username );
            if( !string.IsNullOrEmpty( token.Password ) )
                d.Add( "p", token.Password );
            if( !string.IsNullOrEmpty( token.ActAs ) )
                d.Add( "a", token.ActAs );
            return DictionaryExtensions.ToQuery( d );
        }

        /// <summary>
        /// Decrypts a string using 256 bit AES.
        /// Compatible with PHP implementation.
        /// </summary>
        /// <param name="message">The string to decrypt.</param>
        /// <param name="secret">Secret that will be prepended with salt to decode the auth data</param>
        /// <param name="salt">Salt that will be prepended to the secret to decode the auth data</param>
        /// <returns>The decrypted string data</returns>
        public static AuthToken Decrypt( string message, string secret, string salt )
        {
            RijndaelManaged crypto = null;
            string decrypted;
            try
            {
                using( var ms = new MemoryStream( Convert.FromBase64String( message ) ) )
                {
                    crypto = GetCrypto( secret, salt );
                    // The IV must be assigned before CreateDecryptor; the key alone comes from
                    // GetCrypto.
                    crypto.IV = ReadByteArray( ms );
                    var dec = crypto.CreateDecryptor( crypto.Key, crypto.IV );
                    using( var cs = new CryptoStream( ms, dec, CryptoStreamMode.Read ) )
                    {
                        using( var sr = new StreamReader( cs ) )
                        {
                            decrypted = sr.ReadToEnd();
                        }
                    }
                }
            }
            finally
            {
                crypto?.Clear();
            }

            // Keys missing from the query string come back as null, so absent username, password
            // or act-as fields stay null on the token.
            var dictionary = HttpUtility.ParseQueryString( decrypted );
            var tok = new AuthToken { Username = dictionary[ "u" ], ActAs = dictionary[ "a" ], Password = dictionary[ "p" ] };
            long ticks;
            // The timestamp stays at its default value when "t" is missing or not a number, and no
            // error is raised.
            if( Int64.TryParse( dictionary[ "t" ], out ticks ) )
            {
                tok.TimeStamp = new DateTime( ticks );
            }
            return tok;
        }

        private static RijndaelManaged GetCrypto( string secret, string salt )
        {
            var saltbytes = Encoding.UTF8.GetBytes( salt );
            var db = new Rfc2898DeriveBytes( secret, saltbytes );
            var crypto = new RijndaelManaged();
            // The key comes only from secret and salt through PBKDF2 with its default iteration
            // count, so both sides must use identical secret, salt and key size. With the default
            // 256-bit key size this takes 32 derived bytes.
            crypto.Key = db.GetBytes( crypto.KeySize / 8 );
            return crypto;
        }

        /// <summary>
        /// Reads a 32 bit integer that indicates the size
        /// of a byte array, then reads that byte array.
        /// </summary>
        /// <param name="s">Source stream.</param>
        /// <returns>The byte array read from the stream.</returns>
        private static byte[] ReadByteArray( Stream s )
        {
            var rawLength = new byte[ sizeof(int) ];
            if( s.ReadExact( rawLength, 0, rawLength.Length ) != rawLength.Length )
            {
                throw new SystemException( "Stream did not contain properly formatted byte array" );
            }

            var length = BitConverter.ToInt32( rawLength, 0 );
            // A negative length, or one longer than the bytes left in a seekable stream, is
            // rejected before allocating, so a corrupt prefix cannot request a huge buffer.
            if( length < 0 || ( s.CanSeek && length > s.Length - s.Position ) )
            {
                throw new SystemException( "Stream did not contain properly formatted byte array" );
            }

            var buffer = new byte[ length ];
            if( s.ReadExact( buffer, 0, buffer.Length ) != buffer.Length )
            {
                throw new SystemException( "Did not read byte array properly" );
            }
            return buffer;
        }

        public static string Encrypt( string key, X509Certificate2 certificate )
        {
            var keybytes = Encoding.UTF8.GetBytes( key );
            var rsaencryptionkey = (System.Security.Cryptography.RSACryptoServiceProvider)certificate.PublicKey.Key;
            var rsaencrypted = rsaencryptionkey.Encrypt( keybytes, true );
            return Convert.ToBase64String( rsaencrypted );
        }

        public static string Decrypt( string chiper, X509Certificate2 certificate )
        {
            var input = Convert.FromBase64String( chiper );
            var rsadecryptionkey = (System.Security.Cryptography.RSACryptoServiceProvider)certificate.PrivateKey;
            // This is the private key here.
            var decrypted = rsadecryptionkey.Decrypt( input, true );
            return Encoding.UTF8.GetString( decrypted );
        }

        public static string HttpGet( Uri uri, Dictionary<string, string> parameters )
        {
            var url = uri + "?" + parameters.ToQuery();
            var request = WebRequest.Create( url ) as HttpWebRequest;
            if( request == null )
                throw new ApplicationException( "Cannot create request for " + url );
            // The timeout is in milliseconds, just over ten seconds.
            request.Timeout = 10001;
            try
            {
                using( var response = request.GetResponse() )
                {
                    return response.ReadAllContentAsString();
                }
            }
            catch( WebException ex )
            {
                var err = "Unable to get url '" + url + "'.";
                try
                {
                    if( ex.Response != null )
                    {
                        using( var r = (HttpWebResponse)ex.Response )
                        {
                            // A 403 becomes QuasaRoForbiddenException; any other error response
                            // body becomes the message of a QuasaRoException. Both pass through
                            // the QuasaRoException catch below unchanged.
                            if( r.StatusCode == HttpStatusCode.Forbidden )
                            {
                                Log.Error( r.StatusDescription, ex );
                                throw new QuasaRoForbiddenException( r.StatusDescription );
                            }
                            else
                            {
                                err = r.ReadAllContentAsString();
                                throw new QuasaRoException( err, ex );
                            }
                        }
                    }
                }
                catch( QuasaRoException )
                {
                    throw;
                }
                catch( Exception exc )
                {
                    Log.Error( "Unable to get error response", exc );
                }
                Log.Error( err, ex );
                throw;
            }
            catch( Exception ex )
            {
                var err = "Unable to get url '" + url + "'.";
                Log.Error( err, ex );
                throw;
            }
        }
    }

#if QUASARO_LEGACY_WEB_TWINS // older twin of a QuasaRo.Common.Web (038) class, built there
    /// <summary>
    /// Standard QuasaRo security manager
    /// </summary>
    public class DefaultClientSecurityManager : IClientSecurityManager
    {
        private static readonly ILog Log = LogManager.GetLogger( typeof( DefaultClientSecurityManager ) );

        /// <summary>
        /// Returns the list of role identities for the calling user
        /// </summary>
        /// <returns>A collection of strings designating the roles the calling user belongs to.</returns>
        public IEnumerable<string> GetRoleIdentities( IPrincipal principal )
        {
            if( principal == null )
                yield break;
            var roles = GetRoleIdentityList( principal );
            // When the legacy setting is on and the resolved identity differs from the plain name,
            // the name is also returned as a role identity, ahead of the real roles.
            if( ApplicationSettings.Instance.LegacyUsernameIsValidIdentifier && GetUserIdentity( principal ) != principal.Identity.Name )
                yield return principal.Identity.Name;
            foreach( var role in roles )
                yield return role;
        }

        private static IList<string> GetRoleIdentityList( IPrincipal principal )
        {
            // Duplicates are dropped case-insensitively using the current culture, so the same
            // role coming from claims and from the role provider appears once.
            var result = new UniqueList<string>( StringComparer.CurrentCultureIgnoreCase, true, 16 );
            var claims = principal.GetClaims( false );
            foreach( var claim in claims )
            {
                switch( claim.Type )
                {
                case ClaimTypes.Role:
                case "http://schemas.microsoft.com/ws/2008/06/identity/claims/groups":
                case "http://schemas.microsoft.com/identity/claims/objectidentifier":
                    result.Add( claim.Value );
                    break;
                case ClaimTypes.GroupSid:
                    if( claim.Type == ClaimTypes.GroupSid )
                    {
                        try
                        {
                            // Translating a SID may need a directory lookup and throws for unknown
                            // or foreign SIDs; such claims are skipped with a debug log rather
                            // than failing the whole list.
                            var name = new SecurityIdentifier( claim.Value ).Translate( typeof( NTAccount ) ).ToString();
                            result.Add( name );
                        }
                        catch( Exception e )
                        {
                            Log.Debug( String.Format( "Failed to translate groupSid claim {0}", claim.Value ), e );
                        }
                    }
                    break;
                }
            }

            if( Roles.Enabled && principal.Identity != null )
            {
                // Provider roles are cached per user for the RolesCache timeout, so role changes
                // may show up late unless InvalidateCache is called.
                var apsRoles = RolesCache.GetRolesForUser( principal.Identity.Name );
                if( apsRoles != null && apsRoles.Length > 0 )
                {
                    foreach( var role in apsRoles )
                        result.Add( role );
                }
            }

            return result;
        }

        public string GetUserIdentity( IPrincipal principal )
        {
            if( principal?.Identity == null )
                return null;
            // The first non-null value wins: name identifier claim, UPN claim, claims identity
            // name, membership provider user key, and finally the plain identity name.
            return principal.GetNameIdentifier()
                   ?? principal.GetClaimValue( ClaimTypes.Upn )
                   ?? ( principal.Identity as ClaimsIdentity ).GetName()
                   ?? GetMembershipProviderUserKey()
                   ?? principal.Identity.Name;
        }

        private string GetMembershipProviderUserKey()
        {
            try
            {
                if( Membership.Provider == null )
                    return null;

                // Membership.GetUser without arguments looks up the currently logged-on user, not
                // necessarily the principal passed in.
                var user = Membership.GetUser();
                return user?.ProviderUserKey?.ToString();
            }
            catch( Exception e )
            {
                Log.Warn( "Cannot get membership user key", e );
                return null;
            }
        }
    }

    public static class MembershipExtensions
    {
        public static char GetMembershipProviderWildCard( this MembershipProvider provider )
        {
            // Only an exact ActiveDirectoryMembershipProvider matches; subclasses get the
            // SQL-style wildcard.
            if( provider != null && provider.GetType() == typeof( ActiveDirectoryMembershipProvider ) )
                return '*'; // ADMPs use ? and * (while sprocs use _ and %).
            return '%';
        }
    }

    public static class RolesCache
    {
        /// <summary>
        /// This is a mutable static, and changing it affects only entries created afterwards.
        /// </summary>
        public static TimeSpan CacheTimeout = TimeSpan.FromMinutes( 2 );

        public static string[] GetRolesForUser( string username )
        {
            if( !Roles.Enabled )
                return null;

            // The cache is keyed by the lower-cased name, so names differing only in case share
            // one entry for the two-minute default timeout.
            return MicroCache.Instance.GetOrCreate( CreateKey( username ), k => Roles.GetRolesForUser( username ), CacheTimeout );
        }

        public static void InvalidateCache( string username )
        {
            MicroCache.Instance.Invalidate( CreateKey( username ) );
        }

        private static string CreateKey( string username )
        {
            // A null name throws here, so both the lookup and invalidation require a username.
            if( username == null )
                throw new ArgumentNullException( "username" );
            return "RC_GRFU:" + username.ToLower();
        }
    }
#endif
}

namespace QuasaRo.Common.Lib
{
    /// <summary>
    /// You can inherit MarshalByRefObject to get a cross AppDomain object that is loaded in a remote application domain. Once loaded, method calls are marshaled over the application domain boundry. The returned object resides in the application domain in which you created it.
    /// </summary>
    /// <typeparam name="T">The type of the value.</typeparam>
    [Serializable]
    class RefObjectWrapper<T> : MarshalByRefObject
    {
        public T Value { get; set; }
    }
}

namespace QuasaRo.Common.Lib.Web
{
#if QUASARO_LEGACY_WEB_TWINS // older twin of a QuasaRo.Common.Web (038) class, built there
    public class HttpContextBaseFactory : IHttpContextBaseFactory
    {
        public static HttpContextBaseFactory Instance = new HttpContextBaseFactory();

        HttpContextBaseFactory()
        {
        }

        public System.Web.HttpContextBase Current
        {
            // A new wrapper is created on each access, and the result is null outside a request.
            get { return HttpContext.Current == null ? null : new System.Web.HttpContextWrapper( HttpContext.Current ); }
        }
    }
#endif

    public static class HttpRequestBaseExtensions
    {
        /// <summary>
        /// Gets the parsed "If-Modified-Since" header from request if it exists
        /// </summary>
        /// <param name="request"></param>
        /// <returns>Datetime if value exists</returns>
        public static DateTime? IfModifiedSince( this HttpRequestBase request )
        {
            DateTime d;
            var h = request.Headers["If-Modified-Since"];
            // Both a missing header and an unparsable date give null, so callers treat them the
            // same as no condition.
            if( !String.IsNullOrEmpty( h ) && HttpDateParse.ParseHttpDate( h, out d ) )
            {
                return d;
            }
            return null;
        }
    }
}
