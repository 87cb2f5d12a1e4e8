using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Directory;
using PortalShell.Common.Providers;
using PortalShell.Provider.Configuration;
using IVI = QuasaRo.Common.Data.Identity;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Wraps the directory service lookups; each service proxy is created lazily and rebuilt
    /// whenever its channel has faulted.
    /// </summary>
    public class IdentityRepository : IIdentityRepository
    {
        private PortalShellClient _client;
        private IIdentityLookup _identityLookup;
        private IRoleLookup _roleLookup;

        [CLSCompliant(false)]
        public PortalShellClient Client
        {
            get { return _client ?? (_client = new PortalShellClient()); }
            set { _client = value; }
        }

		// This wrapper is needed to handle client using NetTCP and gradually being destroyed in Prod Mode.
		[CLSCompliant(false)]
		public IIdentityLookup IdentityLookup
		{
			get
			{
				try
				{
					// Cast has no exception (as is). Only wrap in try catch if there is no good way to check a casted object is not null!
					var channel = (_identityLookup as System.ServiceModel.Channels.IChannel);
					// A faulted channel cannot be reused, so the proxy is dropped here and a new
					// one is built below on the same call.
					if (channel != null && channel.State == System.ServiceModel.CommunicationState.Faulted)
					{
						_identityLookup = null;
					}

					if (_identityLookup == null)
					{
						// Instantiation of Client will happen here; first usage of this Identity Repository
						var clientCert = PortalShellConfigurationSection.Instance.ClientCertificate;
						var identityEP = PortalShellConfigurationSection.Instance.LookupProvider;
						// Both lookups are created against the same LookupProvider endpoint and
						// client certificate.
						_identityLookup = Client.GetService<IIdentityLookup>(identityEP, clientCert);
					}
					return _identityLookup;
				}
				catch (Exception ex)
				{
					// Any failure while checking or creating the proxy surfaces as
					// ApplicationException, with the original kept as the inner exception.
					throw new ApplicationException("Unable to get IIdentityLookup service. Check your PortalShell configuration", ex);
				}
			}
			set { _identityLookup = value; }
		}

		[CLSCompliant(false)]
		public IRoleLookup RoleLookup
        {
            get
            {
				try
				{
					// Cast has no exception (as is). Only wrap in try catch if there is no good way to check a casted object is not null!
					var channel = (_roleLookup as System.ServiceModel.Channels.IChannel);
					// Abort rather than Close, because Close on a faulted channel throws; the
					// reference is then cleared so a new proxy is created.
					if (channel != null && channel.State == System.ServiceModel.CommunicationState.Faulted)
					{
						channel.Abort();
						_roleLookup = null;
					}

					if (_roleLookup == null)
					{
						// Instantiation of Client will happen here; first usage of this Identity Repository
						var clientCert = PortalShellConfigurationSection.Instance.ClientCertificate;
						var identityEP = PortalShellConfigurationSection.Instance.LookupProvider;
						_roleLookup = Client.GetService<IRoleLookup>(identityEP, clientCert);
					}
					return _roleLookup;
				}
				catch (Exception ex)
				{
					throw new ApplicationException("Unable to get IRoleLookup service. Check your PortalShell configuration", ex);
				}
            }
            set { _roleLookup = value; }
        }

        /// <summary>
        /// Resets the identity lookup and role lookup fields to null when the timeout is changed.
        /// This way we can change the timeout on our service references, which forces regeneration.
        /// </summary>
        public TimeSpan? SendTimeout
        {
            get
            {
                return Client.SendTimeout;
            }
            set
            {
                // Clearing both proxies only when the value really changes makes the next access
                // build them with the new timeout, while setting the same value keeps the live
                // channels.
                if (Client.SendTimeout != value)
                {
                    Client.SendTimeout = value;
                    _identityLookup = null;
                    _roleLookup = null;
                }
            }
        }

        /// <summary>
        /// Returns null, not an empty list, when the service reports no roles; callers must check
        /// for null.
        /// </summary>
        public List<IVI> GetGroups()
        {
            List<IVI> groupIdentities = null;
            
            // A null user is passed to obtain roles rather than those of one named user.
            RoleResult roleResult = RoleLookup.GetRolesForUser(null);

            if (roleResult != null && roleResult.Matches != null && roleResult.Matches.Count > 0)
            {
                groupIdentities = (from r in roleResult.Matches select new IVI(r.Name, IdentityTypes.Group)).ToList();
            }

            return groupIdentities;
        }

        /// <summary>
        /// A "*" in the search string becomes "%", so "ann*" is sent as "ann%".
        /// </summary>
        public List<IVI> FindUsersByEmail(string searchString, int pageIndex, int pageSize)
        {
            searchString = MakeSqlSearchString(searchString);
            IdentityQuery query = new IdentityQuery { Filter = { Email = searchString, PageIndex = pageIndex, PageSize = pageSize } };
            return FindIdentities(query);
        }
        
        public List<IVI> FindUsersByName(string searchString, int pageIndex, int pageSize)
        {
            searchString = MakeSqlSearchString(searchString);
            IdentityQuery query = new IdentityQuery { Filter = { Name = searchString, PageIndex = pageIndex, PageSize = pageSize } };
            return FindIdentities(query);
        }
        
        public List<IVI> GetAllUsers(int pageIndex, int pageSize)
        {
            IdentityQuery query = new IdentityQuery { Filter = { PageIndex = pageIndex, PageSize = pageSize } };
            return FindIdentities(query);
        }
        
        /// <summary>
        /// Only "*" is rewritten; a "%" or "_" typed by the caller passes through unchanged.
        /// </summary>
        private static string MakeSqlSearchString(string searchString)
        {
            //Replace the * with %
            searchString = Regex.Replace(searchString, "\\*", "%");
            return searchString;
        }

        /// <summary>
        /// Only the user name of each match is kept, and null is returned when nothing matches.
        /// </summary>
        private List<IVI> FindIdentities(IdentityQuery q)
        {
            List<IVI> identities = null;

            IdentityResult roleResult = IdentityLookup.FindIdentities(q);

            if (roleResult != null && roleResult.Matches != null && roleResult.Matches.Count > 0)
            {
                identities = (from i in roleResult.Matches select new IVI(i.UserName, IdentityTypes.User)).ToList();
            }

            return identities;
        }

    }
}
