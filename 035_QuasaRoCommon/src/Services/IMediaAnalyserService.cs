namespace QuasaRo.Common.Services
{
    /// <summary>
    /// Media analysers; the contract adds nothing to the service marker yet.
    /// </summary>
    public interface IMediaAnalyserService : IService
    {
    }
}
