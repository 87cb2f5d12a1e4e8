/*
 * Records one audited change to a table row: when it happened, which operation, the row keys and
 * who made the change and from which address. The non-generic interface exposes the shared fields,
 * so records with different snapshot types can be handled in one collection. AuditHistoryData<T>
 * adds before and after snapshots of type T.
 */
using System;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.Data
{
    public interface IAuditHistoryData
    {
        public int Id { get; set; }

        public DateTimeOffset Date { get; set; }

        public string Table { get; set; }

        public AuditHistoryOperations Operation { get; set; }

        public string Description { get; set; }

        public int Key1 { get; set; }

        /// <summary>
        /// Key2 is nullable, unlike Key1, so a record may carry either one key or two.
        /// </summary>
        public int? Key2 { get; set; }

        public string ChangedByUsername { get; set; }

        public int? ChangedByConsentUserId { get; set; }

        public string ChangedByIp { get; set; }
    }

    public class AuditHistoryData<T> : IAuditHistoryData where T : class
    {
        public int Id { get; set; }

        public DateTimeOffset Date { get; set; }

        public string Table { get; set; }

        public AuditHistoryOperations Operation { get; set; }

        public string Description { get; set; }

        public int Key1 { get; set; }

        public int? Key2 { get; set; }

        public string ChangedByUsername { get; set; }

        public int? ChangedByConsentUserId { get; set; }

        public string ChangedByIp { get; set; }

        /// <summary>
        /// The class constraint on T lets either snapshot be null.
        /// </summary>
        public T OldData { get; set; }

        public T NewData { get; set; }
    }
}
