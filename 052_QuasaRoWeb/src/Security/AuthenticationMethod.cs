/*
 * Authentication methods: the default scheme or OAuth.
 */
namespace QuasaRo.Web.Security
{
    public enum AuthenticationMethod
    {
        Default,

        OAuth,
    }
}
