using System;

namespace QuasaRo.Core.Common.Data
{
    /// <summary>
    /// The audit history data.
    /// </summary>
    public interface IAuditHistoryData
    {
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        int Id { get; set; }

        /// <summary>
        /// Gets or sets the date.
        /// </summary>
        DateTimeOffset Date { get; set; }

        /// <summary>
        /// Gets or sets the table.
        /// </summary>
        string Table { get; set; }

        /// <summary>
        /// Gets or sets the operation.
        /// </summary>
        AuditHistoryOperations Operation { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        string Description { get; set; }

        /// <summary>
        /// Gets or sets the key 1.
        /// </summary>
        int Key1 { get; set; }

        /// <summary>
        /// Gets or sets the key 2.
        /// </summary>
        int? Key2 { get; set; }

        /// <summary>
        /// Gets or sets the changed by username.
        /// </summary>
        string ChangedByUsername { get; set; }

        /// <summary>
        /// Gets or sets the changed by consent user id.
        /// </summary>
        int? ChangedByConsentUserId { get; set; }

        /// <summary>
        /// Gets or sets the changed by ip.
        /// </summary>
        string ChangedByIp { get; set; }
    }
}
