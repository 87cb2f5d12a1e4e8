/*
 * Contract for creating typed channels and a REST invoker, sharing a nullable timeout and a cookie
 * dictionary.
 */
using System.Collections.Generic;
using QuasaRo.Client.Rest;

namespace QuasaRo.Client
{
    public interface IClientChannelFactory
    {
        int? Timeout { get; set; }

        IDictionary<string, string> Cookies { get; set; }

        T CreateChannel<T>();

        IRestClientProxyInvoker CreateRestChannel();
    }
}
