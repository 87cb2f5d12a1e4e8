using System.Security.Principal;

namespace QuasaRo.Common.Security
{
    /// <summary>
    /// A principal that acts on behalf of a named client.
    /// </summary>
    public interface IImpersonatingPrincipal : IPrincipal
    {
        /// <summary>
        /// The name of the client about to be impersonated
        /// </summary>
        string ImpersonatingClient { get; set; }
    }
}
