/*
 * Read-only view of a principal's name, authentication state and authentication type.
 */
namespace QuasaRo.Web.Http.ExceptionHandling
{
    internal interface IPrincipalInfo
    {
        string Username { get; }
        bool IsAuthenticated { get; }
        string AuthenticationType { get; }
    }
}
