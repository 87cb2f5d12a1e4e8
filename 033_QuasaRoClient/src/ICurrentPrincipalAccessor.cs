/*
 * Abstraction returning the principal of the current caller.
 */
using System.Security.Principal;

namespace QuasaRo.Client
{
    public interface ICurrentPrincipalAccessor
    {
        IPrincipal CurrentPrincipal { get; }
    }
}
