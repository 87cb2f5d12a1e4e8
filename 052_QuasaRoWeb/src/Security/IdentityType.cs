/*
 * Kinds of identity: user, group, role, or some other kind.
 */
namespace QuasaRo.Web.Security
{
    public enum IdentityType
    {
        User,

        Group,

        Role,

        Other,
    }
}
