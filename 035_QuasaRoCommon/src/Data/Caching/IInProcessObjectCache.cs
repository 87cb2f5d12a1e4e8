namespace QuasaRo.Common.Data.Caching
{
    /// <summary>
    /// An object cache inside the process; entries need not be serializable.
    /// </summary>
    public interface IInProcessObjectCache : IObjectCache
    {
    }
}
