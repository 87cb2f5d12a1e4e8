/*
 * Builds serializable user records from a membership user or a plain username, storing the name
 * with the security provider's user prefix and, for membership users, their email.
 */
using System;
using System.Web.Security;

namespace ImageStoreNET.EPiServer6.Data
{
    [Serializable()]
    public class UserImpl : ImageStoreNET.CMS.Data.User
    {
        internal UserImpl(MembershipUser user)
            : this(user.UserName, true)
        {
            _email = user.Email;
        }

        internal UserImpl(string username, bool isUser)
        {
            // The prefix is added unconditionally, so a name that already carries it gets prefixed
            // twice.
            _name = ImageStoreNET.Classes.Data.DataFactory.Instance.ISecurity.UserPrefix() + username;
            _isUser = isUser;
        }

        internal UserImpl(string username)
            : this(username, true)
        {
        }
    }
}
