/*
 * Keeps the current user name, membership user and owning membership provider in the shared
 * ProviderInfo slot, and fills each one lazily. A missing provider comes from the user's
 * ProviderName, or from the default when there is no user. A missing user comes from searching
 * every provider by name. The setters cascade: a new user name clears the user, a new user clears
 * the provider, and the next read resolves both again.
 */
using System.Web.Security;

namespace QuasaRo.Web.Security
{
    class CurrentProviderContextHelper
    {

        private readonly MultipleMembershipProvider _multipleProvider;

        public CurrentProviderContextHelper( MultipleMembershipProvider multipleProvider )
        {
            _multipleProvider = multipleProvider;
        }

        public MembershipProvider Provider
        {
            get { var provider = ProviderInfo.Current.Provider;
                  if (provider == null)
                  {
                      var user = MembershipUser;
                      provider = user != null ? Membership.Providers[user.ProviderName] : _multipleProvider.DefaultProvider;
                      this.Provider = provider;
                  }
                  return provider;}
            set { ProviderInfo.Current.Provider = value; }
        }

        public MembershipUser MembershipUser
        {
            get { 
                var user = ProviderInfo.Current.User;
                if (user == null)
                {
                    user = _multipleProvider.FindMembershipUser(this.Username);
                    // A null result clears the provider but leaves UserName unchanged, so a miss
                    // isn't remembered and the next read searches again.
                    this.MembershipUser = user;
                }
                return user;
            }
            set { ProviderInfo.Current.User = value;
                  this.Provider = null;

                  if (value == null)
                      return;
                  ProviderInfo.Current.UserName = value.UserName;
            }
        }

        public string Username
        {
            get { return ProviderInfo.Current.UserName; }
            set {
                if (ProviderInfo.Current.UserName == value)
                    return;
                ProviderInfo.Current.UserName = value;
                this.MembershipUser = null;
            }
        }
    }
}
