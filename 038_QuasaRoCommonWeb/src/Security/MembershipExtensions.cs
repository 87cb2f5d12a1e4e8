using System.Web.Security;

namespace QuasaRo.Common.Web.Security
{
    public static class MembershipExtensions
    {
        /// <summary>
        /// The type must match exactly: subclasses of ActiveDirectoryMembershipProvider and a null
        /// provider both get '%'.
        /// </summary>
        public static char GetMembershipProviderWildCard(this MembershipProvider provider)
        {
            if (provider?.GetType() == typeof(ActiveDirectoryMembershipProvider))
                return '*';
            else
                return '%';
        }
    }
}
