/*
 * Exposes the current user as a single read-only property.
 */
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.Services
{
    public interface IServiceContext
    {
        IUser CurrentUser { get; }
    }
}
