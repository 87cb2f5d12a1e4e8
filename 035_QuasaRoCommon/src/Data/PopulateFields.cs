/*
 * Bit flags choosing which extra fields to fill in, combined with bitwise OR; None (0) selects
 * nothing.
 */
using System;

namespace QuasaRo.Common.Data
{
    [Flags]
    public enum PopulateFields
    {
        None = 0,
        CanBeDownloaded = 1,
        Categories = 2,
        /// <summary>
        /// Obsolete members still hold bits 4 and 16, so new members cannot reuse those bits
        /// without clashing.
        /// </summary>
        [Obsolete("Not used")]
        StorageInformation = 4,
        Access = 8, // Populate the Access field
        [Obsolete("Not used")]
        Shared = 16,
        Agreements = 32,
        DisableHtml = 64,
        Metadata = 128,
        Thumbnail = 256,
        CreateUserIdRelatedData = 512,
        SenderIsAssignedUsers = 1024,
        SenderIsConsentUsers = 2048
    }
}
