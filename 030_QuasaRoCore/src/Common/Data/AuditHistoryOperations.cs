namespace QuasaRo.Core.Common.Data
{
    /// <summary>
    /// The audit history operations.
    /// </summary>
    public enum AuditHistoryOperations
    {
        /// <summary>
        /// Each value is the character code of the operation's first letter, for example 67 is 'C',
        /// so the stored value reads as one letter.
        /// </summary>
        Create = 67, // C
        Update = 85, // U
        Delete = 68, // D

        Insert = Create,
        // Operations of later versions; they take the values after Delete.
        AgreementUpdate = 69,
        Consent_AddCustomFile,
        CreateInClient,
        DeleteInClient,
        MediaItemAgreementCreate,
        MediaItemAgreementDelete,
        UpdateSucceededInClient

    }
}
