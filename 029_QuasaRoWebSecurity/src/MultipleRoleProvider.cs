/*
 * Presents several role stores as one role provider. Each role store is paired by position with a
 * membership provider name from "providerMaps". Per-user calls first set the user in the
 * MultipleMembershipProvider's context, then use the role store mapped to the membership store
 * that holds that user. Role creation and deletion go to the first role store, while listing and
 * search calls gather results from every store without removing duplicates. Initialize must run
 * before Providers or the map is first read, since both are built lazily from the names it
 * consumes.
 */
using System;
using System.Configuration;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Web.Security;

namespace QuasaRo.Web.Security
{
    public class MultipleRoleProvider : RoleProvider
    {
        /// <summary>
        /// Shared by all instances and resolved once on first use. It finds the single
        /// MultipleMembershipProvider among the configured membership providers, returns null when
        /// there is none, and throws when more than one is configured.
        /// </summary>
        private static readonly Lazy<MultipleMembershipProvider> MembershipProviderLazy = new Lazy<MultipleMembershipProvider>(() =>
            {
                MultipleMembershipProvider membershipProvider = null;
                foreach (object provider in Membership.Providers)
                {
                    var multipleMembershipProvider = provider as MultipleMembershipProvider;
                    if (multipleMembershipProvider != null)
                    {
                        if (membershipProvider != null)
                            throw new ConfigurationErrorsException("Only one provider of type 'MultipleMembershipProvider' is allowed in the Membership provider section in the configuration file.");
                        membershipProvider = multipleMembershipProvider;
                    }
                }
                return membershipProvider;
            }
        );

        private IList<string> _providerNames;

        /// <summary>
        /// Membership provider names from "providerMaps"; the entry at index i maps to the role
        /// store at index i of Providers.
        /// </summary>
        private IList<string> _providerMapNames;
        private readonly Lazy<Dictionary<string, RoleProvider>> _providerMapLazy;

        readonly Lazy<IList<RoleProvider>> _providersLazy;

        private string _applicationName;


        /// <summary>
        /// Built on first read. Mismatched counts throw ConfigurationErrorsException, and a
        /// repeated membership provider name makes Dictionary.Add throw ArgumentException.
        /// </summary>
        Dictionary<string, RoleProvider> ProviderMap
        {
            get { return _providerMapLazy.Value; }
        }

        public RoleProvider DefaultProvider
        {
            get { return Providers[0]; }
        }

        public RoleProvider CurrentProvider
        {
            // The store resolved for the current user is tried first; only when it has no
            // mapping is the application's default membership provider used, and then the first
            // role store.
            get
            {
                RoleProvider router;
                if ( MembershipProvider != null )
                {
                    // Reading Current.Provider may search the membership stores for the context
                    // user, or fall back to their first store when no user is set or found.
                    router = MembershipToRoleProvider( MembershipProvider.Current.Provider.Name );
                    if ( router != null )
                    {
                        return router;
                        
                    }
                }

                router = MembershipToRoleProvider(Membership.Provider.Name);
                if ( router != null )
                {
                    return router;
                }
                return DefaultProvider;
            }
        }

        public IList<RoleProvider> Providers
        {
            get { return _providersLazy.Value; }
        }

        public MultipleRoleProvider()
        {

            // Resolves each configured name in Roles.Providers in order; an unknown name throws on
            // the first read of Providers.
            _providersLazy = new Lazy<IList<RoleProvider>>(() =>
               {
                   var roleProviders = new List<RoleProvider>();
                   foreach (var name in _providerNames)
                   {
                       var provider = Roles.Providers[name];
                       if (provider == null)
                           throw new ConfigurationErrorsException("No role provider named " + name);
                       roleProviders.Add(provider);
                   }
                   return new ReadOnlyCollection<RoleProvider>(roleProviders);
               }
                );

            _providerMapLazy = new Lazy<Dictionary<string, RoleProvider>>(() =>
               {

                   var providerMap = new Dictionary<string, RoleProvider>();
                   if (_providerMapNames.Count != Providers.Count)
                       throw new ConfigurationErrorsException(
                           "Must have the same number of provider attributes as membershipMap attributes in MultipleRoleProvider definition.");

                   for (var i = 0; i < _providerMapNames.Count; i++)
                   {
                       var membershipProviderName = _providerMapNames[i];
                       providerMap.Add(membershipProviderName, this.Providers[i]);
                   }
                   return providerMap;


               }
                );
        }

        /// <summary>
        /// Without a MultipleMembershipProvider this does nothing, and CurrentProvider then depends
        /// only on the application's default membership provider.
        /// </summary>
        public void SetCurrentMembershipUser(string userName)
        {
            if ( MembershipProvider == null )
                return;
            MembershipProvider.Current.Username = userName;
        }

        public RoleProvider ProviderForUser(string userName)
        {
            SetCurrentMembershipUser(userName);
            return this.CurrentProvider;
        }

        public override string ApplicationName
        {
            get { return _applicationName; }
            // Kept only in this field and never passed on to the role stores.
            set { _applicationName = value; }
        }

        private static MultipleMembershipProvider MembershipProvider
        {
            get
            {
                return MembershipProviderLazy.Value;
            }
        }

        /// <summary>
        /// Lookup for rolemap entry by name of membership provider
        /// </summary>
        /// <param name="membershipProviderName">Name of membership provider</param>
        /// <returns>Configured RoleProvider for this membership provider</returns>
        public RoleProvider MembershipToRoleProvider( string membershipProviderName )
        {
            RoleProvider provider;
            // Names are matched with the dictionary's default comparer, which is case-sensitive.
            if ( ProviderMap.TryGetValue( membershipProviderName, out provider ) )
                return provider;
            return null;
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            if (string.IsNullOrEmpty(name))
            {
                name = "MultipleRoleProvider";
            }

            if ( string.IsNullOrEmpty(config[ "description" ]) )
            {
                config.Remove("description");
                config.Add("description", "Multiple Role provider");
            }

            // applicationName is removed before base.Initialize, and only a non-empty value is
            // stored; an empty one stays in config.
            if ( !string.IsNullOrEmpty( config[ "applicationName" ] ) )
            {
                _applicationName = config[ "applicationName" ];
                config.Remove( "applicationName" );
            }

            base.Initialize(name, config);

            // Both lists are required and are consumed from config. Whether their lengths match is
            // checked only when ProviderMap is first built.
            _providerNames = config.ConsumeRequiredCsvValue("providers");

            _providerMapNames = config.ConsumeRequiredCsvValue("providerMaps");
        }

        public override void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
            if (usernames == null)
            {
                throw new ArgumentNullException("usernames");
            }

            if (roleNames == null)
            {
                throw new ArgumentNullException("roleNames");
            }

            foreach (var username in usernames)
            {
                // Each user is handled separately, since users in the same call may belong to
                // different role stores.
                var provider = this.ProviderForUser(username);

                var existingRoles = provider.GetRolesForUser(username);

                // Only roles the user doesn't already have are sent. Except also drops repeated
                // names and compares case-sensitively: roleNames [a, b, b] with existing [a] sends
                // [b].
                var rolesForThisProvider = roleNames.Except(existingRoles).ToArray();

                if (rolesForThisProvider.Any())
                    provider.AddUsersToRoles(new[] { username }, rolesForThisProvider);
            }
        }

        public override void CreateRole(string roleName)
        {
            // Always the first role store, so roles created here exist only there.
            this.DefaultProvider.CreateRole( roleName );
        }

        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            return this.DefaultProvider.DeleteRole( roleName, throwOnPopulatedRole );
        }

        public override string[] FindUsersInRole(string roleName, string usernameToMatch)
        {
            ArrayList aggregatedUsers = new ArrayList();
            foreach (RoleProvider provider in Providers)
            {
                // Results are appended store by store without deduplication, so a user name can
                // appear once per store.
                aggregatedUsers.AddRange(provider.FindUsersInRole(roleName, usernameToMatch));
            }

            return (string[])aggregatedUsers.ToArray(typeof(string));
        }

        public override string[] GetAllRoles()
        {
            ArrayList aggregatedRoles = new ArrayList();
            foreach (RoleProvider provider in Providers)
            {
                // A role name defined in two stores appears twice.
                aggregatedRoles.AddRange(provider.GetAllRoles());
            }

            return (string[])aggregatedRoles.ToArray(typeof(string));
        }

        public override string[] GetRolesForUser(string username)
        {
            SetCurrentMembershipUser(username);
            return this.CurrentProvider.GetRolesForUser(username);
        }

        public override string[] GetUsersInRole(string roleName)
        {
            var aggregatedUsers = new ArrayList();
            foreach (RoleProvider provider in Providers)
            {
                // Stores that don't have the role aren't asked for its members.
                if ( !provider.RoleExists( roleName ) )
                    continue;
                aggregatedUsers.AddRange(provider.GetUsersInRole(roleName));
            }

            return (string[])aggregatedUsers.ToArray(typeof(string));
        }

        public override bool IsUserInRole(string username, string roleName)
        {
            SetCurrentMembershipUser(username);
            return this.CurrentProvider.IsUserInRole(username, roleName);
        }

        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
        {
            if (usernames == null)
            {
                throw new ArgumentNullException("usernames");
            }

            if (roleNames == null)
            {
                throw new ArgumentNullException("roleNames");
            }

            foreach (string username in usernames)
            {
                RoleProvider provider = this.ProviderForUser(username);

                var rolesForUser = provider.GetRolesForUser(username);
                // Only roles the user holds in this store are removed; Intersect keeps the order
                // of rolesForUser and compares case-sensitively.
                var rolesForThisProvider = rolesForUser.Intersect(roleNames).ToArray();

                if (rolesForThisProvider.Any())
                    provider.RemoveUsersFromRoles(new string[] { username }, rolesForThisProvider);
            }
        }

        public override bool RoleExists(string roleName)
        {
            foreach (RoleProvider provider in this.Providers)
            {
                // Returns true as soon as any store has the role.
                if (provider.RoleExists(roleName))
                    return true;
            }

            return false;
        }
    }
}
