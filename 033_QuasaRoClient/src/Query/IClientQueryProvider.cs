/*
 * Query provider that carries the client used to run its queries.
 */
using System.Linq;

namespace QuasaRo.Client.Query
{
    public interface IClientQueryProvider: IQueryProvider
    {
        IClient Client { get; set; }
    }
}
