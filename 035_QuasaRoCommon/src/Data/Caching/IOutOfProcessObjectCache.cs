namespace QuasaRo.Common.Data.Caching
{
    /// <summary>
    /// An object cache outside the process, possibly remote; entries must be serializable.
    /// </summary>
    public interface IOutOfProcessObjectCache : IObjectCache
    {
    }
}
