/*
 * Parser contracts: get server results for a type through a client, optionally exposing a
 * covariant Query.
 */
using System;
using System.Linq;

namespace QuasaRo.Client.Query.Parser
{
    public interface IIvExpressionParser
    {
        IClient Client { get; set; }

        IQueryable GetResultFromServer(Type type);
    }

    public interface IIvExpressionParser<out T>: IIvExpressionParser
    {
        T Query { get; }
    }
}
