/*
 * Three states numbered from 1, so a zero value matches no member.
 */
namespace QuasaRo.Common.Data
{
    public enum OAuthAuthorizationState
    {
        Tentative = 1,

        Invalid = 2,

        Granted = 3
    }
}
