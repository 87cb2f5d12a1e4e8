/*
 * Adapts ASP.NET Membership and Roles, plus the EPiServer principal, to the ISecurity interface.
 * It looks up users and groups, checks roles, logs users in and reads the EPiServer Create+
 * license. User and site prefixes are read lazily from DataFactory. Where the user prefix is not
 * empty, it is stripped from names before they reach the providers. Lookups by name try a
 * membership user first and fall back to a role of that name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ImageStoreNET.CMS.EPiServerInterfaces;
using System.Security.Principal;
using log4net;
using ImageStoreNET.CMS.Data;
using EPiServer.Security;
using ImageStoreNET.EPiServer6.Data;
using ImageStoreNET.Classes.Data;
using ImageStoreNET.Classes.Util;
using System.Globalization;
using System.IO;
using System.Web.Security;
using EPiServer.Licensing;
using System.Security.Cryptography;
using System.Reflection;

namespace QuasaRo.EPiServer6 {
    public class SecurityImpl : ISecurity {

        #region Get EPiServer Create+ license

        /// <summary>
        /// Loads the EPiServer Create+ license using the public key embedded in the EPiServer assembly
        /// </summary>
        /// <returns></returns>
        private static LicenseData GetCreateLicense() {
            // Reads the license public key embedded as a resource in the EPiServer assembly; if
            // the resource is missing there is no key and no license.
            Assembly assembly = Assembly.Load("EPiServer");
            Stream manifestResourceStream = assembly.GetManifestResourceStream("EPiServer.Resources.licensekey.LicensePublicKey.xml");
            if (manifestResourceStream == null) {
                return null;
            }
            // The whole XML key is read into memory and the reader closed before the key is
            // imported.
            StreamReader streamReader = new StreamReader(manifestResourceStream, true);
            string xmlString = streamReader.ReadToEnd();
            streamReader.Close();

            // UseMachineKeyStore makes the RSA provider use the machine key store rather than the
            // current user's profile store.
            var cspParameters = new CspParameters { Flags = CspProviderFlags.UseMachineKeyStore };

            var rsaCryptoServiceProvider = new RSACryptoServiceProvider(cspParameters);
            // Imports the public key from the XML; LicenseData.Load receives this provider along
            // with the license file name and product name.
            rsaCryptoServiceProvider.FromXmlString(xmlString);
            return LicenseData.Load("EPiServerCreate.config", "EPiServerCreate+", rsaCryptoServiceProvider);
        }

        #endregion

        #region SecurityImpl members

        /// <summary>
        /// Shared by all instances; debug calls are wrapped in IsDebugEnabled so their strings are
        /// only concatenated when debug logging is on.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(SecurityImpl));

        /// <summary>
        /// The user prefix for user names
        /// </summary>
        private string _userPrefix = null;

        /// <summary>
        /// The site prefix for user names
        /// </summary>
        private string _sitePrefix = null;

        #endregion

        #region ISecurity Members

        public string UserPrefix() {
            // Null marks "not loaded yet". An empty prefix is non-null, so it is also cached after
            // the first read.
            if (_userPrefix == null)
                _userPrefix = DataFactory.Instance.UserPrefix;
            return _userPrefix;
        }
        public string SitePrefix() {
            if (_sitePrefix == null)
                _sitePrefix = DataFactory.Instance.SitePrefix;
            return _sitePrefix;
        }

        /// <summary>
        /// Is the current user in any rule of the groupList
        /// </summary>
        /// <param name="groupList"></param>
        /// <returns></returns>
        public bool IsCurrentUserInRole(UserList groupList) {
            IPrincipal prince = EPiServer.Security.PrincipalInfo.CurrentPrincipal;
            if (Log.IsDebugEnabled)
                Log.Debug(prince.Identity.Name);
            string tmpRole;
            foreach (User group in groupList) {
                // Replace removes every occurrence of the prefix, not just a leading one. With
                // prefix "X_", group "X_Editors" is checked as role "Editors".
                tmpRole = UserPrefix() == "" ? group.Name : group.Name.Replace(UserPrefix(), "");

                if (prince.IsInRole(tmpRole)) {
                    if (Log.IsDebugEnabled)
                        Log.Debug(prince.Identity.Name + " is in role " + tmpRole);
                    // Returns at the first matching group; an empty list returns false.
                    return true;
                }
                else
                    if (Log.IsDebugEnabled)
                        Log.Debug(prince.Identity.Name + " is NOT in role " + tmpRole);
            }
            return false;
        }

        /// <summary>
        /// Create User object for the current user
        /// </summary>
        /// <returns></returns>
        public User CurrentUser() {
            // A null or empty current name is treated as the anonymous user.
            if(String.IsNullOrEmpty(PrincipalInfo.Current.Name))
                return Anonymous();
            return new UserImpl(PrincipalInfo.Current.Name);
        }
        
        public User Anonymous() {
            return new UserImpl(AnonymousRole.RoleName); 
        }
        public User SystemUser() {
            return new ImageStoreNET.EPiServer6.Data.UserImpl("SYSTEM"); 
        }
        public User ImportUser() {
            return new UserImpl("IMPORT"); 
        }
        public User Everyone() {
            // Built with the same false flag that GetAll(UserType.Group) uses for role entries.
            return new UserImpl(EveryoneRole.RoleName, false);
        }
        public User GetUnknownUser(string username) {
            // Only formats a display name; no lookup is made for the given username.
            return new UserImpl("Unknown user [" + username + "]");
        }

        public User GetUser(string name) {
            if (Log.IsDebugEnabled)
                Log.Debug("name="+name);

            // Strips the user prefix before the name reaches the principal, membership and role
            // providers.
            string tmpName = UserPrefix() == "" ? name : name.Replace(UserPrefix(), "");
            
            if (Log.IsDebugEnabled)
                Log.Debug("tmpName="+tmpName + ", UserPrefix()="+UserPrefix());

            IPrincipal principal = PrincipalInfo.CreatePrincipal(tmpName);

            if (Log.IsDebugEnabled)
                Log.Debug("principal="+principal.Identity.Name);

            User user = GetUser(principal);

            // A null result from the principal lookup means no membership user was found. The name
            // is then accepted only if it is an existing role; otherwise null is returned.
            if (user == null) { // Group/role
                if(Roles.RoleExists(tmpName)) {
                    if (Log.IsDebugEnabled) 
                        Log.Debug ("Returning role " + tmpName);
                    user = new UserImpl(tmpName, false);
                }
            }

            return user;
            
        }

        public User GetUser(IPrincipal principal) {
            if (Log.IsDebugEnabled)
                Log.Debug("principal.Identity.Name=" + principal.Identity.Name);

            MembershipUser membershipUser;
            try {
                // works for Membership
                membershipUser = Membership.GetUser(principal.Identity.Name);
            } 
            catch (ArgumentException) {
                // Windows user names contain a domain part separated by \, retry without it
                if (principal.Identity.Name.Contains("\\"))
                    membershipUser = Membership.GetUser(principal.Identity.Name.Substring(principal.Identity.Name.LastIndexOf("\\") + 1));
                else {
                    // Names without a backslash are not retried; their ArgumentException reaches
                    // the caller.
                    throw;
                }
            }

            // The Everyone and Anonymous role names pass even without a membership user. Any other
            // unknown name returns null, which GetUser(string) uses to try roles. After a
            // domain-stripped retry, the returned user still carries the full principal name, e.g.
            // "DOMAIN\jane".
            if (membershipUser == null && !EPiServer.Security.EveryoneRole.RoleName.Equals(principal.Identity.Name) && !EPiServer.Security.AnonymousRole.RoleName.Equals(principal.Identity.Name)) {
                if (Log.IsDebugEnabled)
                    Log.Debug("MembershipUser is null after calling Membership.GetUser(principal.Identity.Name), principal.Identity.Name="+principal.Identity.Name);

                return null;
            }
            else {
                if (Log.IsDebugEnabled)
                    Log.Debug("Return new User " + principal.Identity.Name);
                return new UserImpl(principal.Identity.Name);
            }
        }

        public UserList GetUserRoles(string username) {
            UserList groups = new UserList();
            string tmpUserName = username;
            if (!String.IsNullOrEmpty(UserPrefix())) {
                // The same prefix stripping as GetUser, so role lookup gets the bare provider
                // name.
                tmpUserName = username.Replace(UserPrefix(), "");
            } 

            foreach (string role in Roles.GetRolesForUser(tmpUserName))
                groups.Add(new UserImpl(role));

            // Everyone is added unless Contains already reports that role name, so every result
            // includes it.
            if (!groups.Contains(EveryoneRole.RoleName))
                groups.Add(Everyone());

            return groups;
        }

        public UserList GetUsersForGroup(string ivGroup) {
            UserList users = new UserList();
            // The group name is passed to Roles unchanged, without prefix stripping.
            string[] names = Roles.GetUsersInRole(ivGroup);
            foreach (string name in names)
                users.Add(new UserImpl(name));

            return users;
        }

        public UserList GetAll() {
            UserList users = new UserList();
            // Users come first, followed by groups.
            users.AddRange(GetAll(UserType.User));
            users.AddRange(GetAll(UserType.Group));
            return users;
        }
        /// <summary>
        /// Lists all users in the current security receiver (UserProvider/RoleProvider) according to UserType type
        /// </summary>
        /// <param name="userType">The type of user to return</param>
        /// <returns></returns>
        public UserList GetAll(UserType userType) {
            UserList users = new UserList();

            switch (userType) {
                
                case UserType.User:
                    MembershipUserCollection membershipUserCollection = Membership.GetAllUsers();
                    foreach(MembershipUser membershipUser in membershipUserCollection)
                        users.Add(new UserImpl(membershipUser));
                    break;
                case UserType.Group:
                    string[] roleNames = Roles.GetAllRoles();
                    foreach(string roleName in roleNames)
                        users.Add(new UserImpl(roleName, false));
                    break;
                default:
                    // Only User and Group are listed; any other UserType throws.
                    throw (new NotImplementedException("GetAll is not implemented for UserType ="+userType));
            }

            return users;
        }

        /// <summary>
        /// Only email and userName narrow the search; a null value skips that search, and both null
        /// gives an empty list. Results of the two searches are appended, so a user matched by both
        /// appears twice. Each hit is resolved through GetUser(string).
        /// </summary>
        public UserList Search(UserType type, bool builtin, string userName, string firstName, string lastName, string email, string company) {
            UserList users = new UserList();
            if (email != null) {
                MembershipUserCollection membershipUserCollection = Membership.FindUsersByEmail(email);
                foreach (MembershipUser membershipUser in membershipUserCollection)
                    users.Add(GetUser(membershipUser.UserName));
            }
            if (userName != null) {
                MembershipUserCollection membershipUserCollection = Membership.FindUsersByName(userName);
                foreach (MembershipUser membershipUser in membershipUserCollection)
                    users.Add(GetUser(membershipUser.UserName));
            }

            return users;
        }

        public UserList GetAnonymousList() {
            UserList anonymous = new UserList();
            // Everyone is listed before Anonymous.
            anonymous.Add(Everyone());
            anonymous.Add(Anonymous());
            return anonymous;
        }
        public bool IsCurrentUserAuthenticated() {
            return PrincipalInfo.Current.Principal.Identity.IsAuthenticated;
        }

        public bool ValidateUser(string username, string password) {
            return Membership.ValidateUser(username, password);
        }

        public bool LoginUser(string username, string password) {
            if (ValidateUser(username , password )) {
                // On success the forms cookie is non-persistent, so the login does not outlive the
                // browser session.
                FormsAuthentication.SetAuthCookie(username, false);
                return true;
            }
            return false;
        }

        public string GetUserIcon(UserType userType) {
            ConfigImpl config = new ConfigImpl();

            // Icon paths sit under ConfigImpl's root directory; other user types throw.
            string imagesDirectory = config.RootDir () + "App_Themes/Default/Images/SecurityTypes/";

            switch (userType) {
                case UserType.User:
                    return imagesDirectory + "User.gif";
                case UserType.Group:
                    return imagesDirectory + "Role.gif";
                default:
                    throw (new NotImplementedException("GetUserIcon(UserType) is not implemented for UserType " + userType));
            }
        }
        public string GetImageFolderPath() {
            // Returned relative, without the root directory that GetUserIcon prepends.
            return "App_Themes/Default/Images/";
        }

        public string GetCurrentUserLanguage() {
            return CultureInfo.CurrentUICulture.Name;
        }
        /// <summary>
        /// Validates local creat+ licensing
        /// </summary>
        /// <returns></returns>
        public bool HasValidEPiCreateLicense()
        {
            // Any exception, including a failing key load, is logged and reported as an invalid
            // license.
            try
            {
                EPiServer.Licensing.LicenseData licenseData = GetCreateLicense();
                if (licenseData == null)
                    return false;
                foreach (Restriction restriction in licenseData.Restrictions)
                {
                    Nullable<bool> result = null;
                    foreach (RestrictionEntry entry in restriction.Entries)
                    {
                        // Only MAC, IP and valid-to entries count; other entry types are skipped.
                        if (entry.GetType() == typeof(EPiServer.Licensing.RestrictionTypes.MACRestriction) ||
                            entry.GetType() == typeof(EPiServer.Licensing.RestrictionTypes.IPRestriction) ||
                            entry.GetType() == typeof(EPiServer.Licensing.RestrictionTypes.ValidToRestriction))
                        {
                            try
                            {
                                entry.Validate();
                                // One passing entry makes the whole restriction pass. For example,
                                // a failing IP entry followed by a passing valid-to entry leaves
                                // result true.
                                result = true;
                                break;
                            }
                            catch
                            {
                                result = false;
                            }
                        }
                    }
                    // A restriction fails only when a checked entry failed and none passed. A
                    // restriction with no checked entries leaves result null and is ignored.
                    if (result != null && !result.Value)
                        return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Error validating Create+ license", ex);
                return false;
            }
        }


        /// <summary>
        /// Builds a LicenseData object from the EPiServer Create+ license.
        /// </summary>
        /// <returns></returns>
        public Beldavia.License.LicenseData GetEPiLicenseData()
        {
            Beldavia.License.LicenseData licenseData = new Beldavia.License.LicenseData();

            EPiServer.Licensing.LicenseData epiLicenseData = GetCreateLicense();

            licenseData.Name = epiLicenseData.Name;
            // The license number must be numeric, since int.Parse throws on any other text.
            licenseData.LicenseId = int.Parse(epiLicenseData.MetaData["LicenseNumber"]);
            licenseData.MetaData.Clear();
            licenseData.MetaData.Add("LicenseType", epiLicenseData.MetaData["LicenseType"]);
            licenseData.MetaData.Add("LicensedCompany", epiLicenseData.MetaData["LicensedCompany"]);
            licenseData.MetaData.Add("LicensedTo", epiLicenseData.MetaData["LicensedTo"]);

            // Restrictions are emptied, so the returned object carries only the name, id and three
            // metadata fields.
            licenseData.Restrictions.Clear();

            return licenseData;
        }
        #endregion

     
    }
}
