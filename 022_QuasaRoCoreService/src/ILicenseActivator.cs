/*
 * Declares one awaitable step that activates a license if needed.
 */
using System.Threading.Tasks;

namespace QuasaRo.Core.Service
{
    public interface ILicenseActivator
    {
        Task ActivateIfNeededAsync();
    }
}
