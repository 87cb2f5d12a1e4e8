/*
 * Obsolete context exposing only the current user; the attribute names its replacement.
 */
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Service
{
    [System.Obsolete("Use QuasaRo.Core.Common.Services.IServiceContext in the QuasaRo.Core assembly instead")]
    public interface IServiceContext
    {
        IUser CurrentUser { get; }
    }
}
