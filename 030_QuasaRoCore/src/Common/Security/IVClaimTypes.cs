namespace QuasaRo.Core.Common.Security
{
    /// <summary>
    /// QuasaRo claim types.
    /// </summary>
    public static class IVClaimTypes
    {
        /// <summary>
        /// The claim type URI used by Microsoft identity tokens for the object id of a user.
        /// </summary>
        public const string ObjectIdentifier = "http://schemas.microsoft.com/identity/claims/objectidentifier";
    }
}
