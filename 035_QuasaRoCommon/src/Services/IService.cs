namespace QuasaRo.Common.Services
{
    /// <summary>
    /// Marker of every QuasaRo service contract, the ones <see cref="IServiceFactory"/> hands out.
    /// </summary>
    public interface IService
    {
    }
}
