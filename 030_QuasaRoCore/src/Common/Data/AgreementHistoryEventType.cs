namespace QuasaRo.Core.Common.Data
{
    /// <summary>
    /// The agreement history event type.
    /// </summary>
    public enum AgreementHistoryEventType
    {
        /// <summary>
        /// The added to asset.
        /// </summary>
        AddedToAsset = 1,

        /// <summary>
        /// The removed from asset.
        /// </summary>
        RemovedFromAsset = 2,

        /// <summary>
        /// The consent user agreed.
        /// </summary>
        ConsentUserAgreed = 3,

        /// <summary>
        /// The consent user disagreed.
        /// </summary>
        ConsentUserDisagreed = 4,

        /// <summary>
        /// The consent user reset.
        /// </summary>
        ConsentUserReset = 5,

        /// <summary>
        /// The expiration changed.
        /// </summary>
        ExpirationChanged = 6,

        /// <summary>
        /// The expired.
        /// </summary>
        Expired = 7,

        Add = AddedToAsset,
        Remove = RemovedFromAsset,
        ConsentApprove = ConsentUserAgreed,
        ConsentReject = ConsentUserDisagreed,
        Reset = ConsentUserReset

    }
}
