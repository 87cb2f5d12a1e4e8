using System.Linq;

namespace QuasaRo.Client.Query
{
    /// <summary>
    /// A query against the service. Its operators (Where, OrderBy, Skip, Take, Include, SearchFor,
    /// Resize ...) are extension methods in <see cref="IVQueryableExtensions"/> that keep the query
    /// an <see cref="IIVQueryable{T}"/>.
    /// </summary>
    public interface IIVQueryable<T> : IQueryable<T>
    {
    }
}
