/*
 * Client contract covering request timeout, cookies and publish identifier, plus creating typed
 * channels, building queries, storing items and loading items by integer id.
 */
using System.Collections.Generic;
using QuasaRo.Client.Query;
using QuasaRo.Common.Data;

namespace QuasaRo.Client
{
    public interface IClient
    {
        int? Timeout { get; set; }

        IDictionary<string, string> Cookies { get; set; }

        string PublishIdentifier { get; set; }

        T CreateChannel<T>();

        IIVQueryable<T> Query<T>();

        void Store<T>(T item) where T : class;

        /// <summary>
        /// Both Load overloads return a queryable rather than the items themselves.
        /// </summary>
        IIVQueryable<T> Load<T>(int id) where T : IItem<int>;
        IIVQueryable<T> Load<T>(IEnumerable<int> ids) where T : IItem<int>;
    }
}
