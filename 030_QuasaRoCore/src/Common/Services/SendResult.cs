namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// Outcome of checking whether an invitation email may be sent to a consent user.
    /// </summary>
    public enum SendResult
    {
        Ok,
        NoContactEmailFoundInConsentUser,
        EmailInviteHasBeenSentBefore
    }
}
