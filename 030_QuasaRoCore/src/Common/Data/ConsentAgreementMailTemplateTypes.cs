namespace QuasaRo.Core.Common.Data
{
    /// <summary>
    /// The numeric values are used as keys for the stored templates, so changing them breaks the
    /// link to existing templates.
    /// </summary>
    public enum ConsentAgreementMailTemplateTypes
    {
        /// <summary>
        /// Manual sent message 
        /// </summary>
        ConsentToUser = 1,
        /// <summary>
        /// Scheduled message to send 
        /// </summary>
        ConsentReminderToUser = 2,
        /// <summary>
        /// Login mail 
        /// </summary>
        ConsentLoginRenewal = 3,

        Invite = ConsentToUser,
        Reminder = ConsentReminderToUser,
        ConsentUserLoginLink = ConsentLoginRenewal,
        // Names of later versions for the same kinds of mail (ConsentEmailHelper records the sends by them).
        AccessLinkReSent = ConsentLoginRenewal,
        ConsentEntityInvited = ConsentToUser,
        VaultOwnerInvited = ConsentReminderToUser

    }
}
