using QuasaRo.Common.Services;

namespace QuasaRo.Core.Service
{
    /// <summary>
    /// Service contract of the media editors (plug-ins that edit stored content).
    /// </summary>
    public interface IMediaEditorService : IService
    {
    }
}
