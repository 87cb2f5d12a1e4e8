/*
 * Describes a request for the audit history of one table row, identified by one or two integer
 * keys, with paging; JSON property names are written in camelCase.
 */
using Newtonsoft.Json;
using System;

namespace QuasaRo.Core.Common.Services
{
    [JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
    public class AuditHistoryRequest
    {
        public string Table { get; set; }
        public Int32 Key1 { get; set; }
        public Int32? Key2 { get; set; }
        public Boolean IgnoreKey2Value { get; set; }
        public DateTimeOffset? MinDate { get; set; }
        public Int32 Skip { get; set; }
        public Int32? Take { get; set; }

        /// <summary>
        /// For example, Create&lt;Foo&gt;(5) gives Table "Foo", Key1 5, Key2 null, Skip 0 and Take
        /// null, with IgnoreKey2Value true because it is set exactly when key2 is null.
        /// </summary>
        public static AuditHistoryRequest Create<T>(int key1, int? key2 = null, int skip = 0, int? take = null)
        {
            return new AuditHistoryRequest
            {
                Table = typeof(T).Name,
                Key1 = key1,
                Key2 = key2,
                Skip = skip,
                Take = take,
                IgnoreKey2Value = !key2.HasValue
            };
        }
    }
}
