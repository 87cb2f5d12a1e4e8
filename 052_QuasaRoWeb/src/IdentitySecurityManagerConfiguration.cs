namespace QuasaRo.Web
{
    /// <summary>
    /// Settings of the IdentitySecurityManager, read from the JSON security manager configuration.
    /// </summary>
    public class IdentitySecurityManagerConfiguration
    {
        /// <summary>
        /// Users who register themselves are approved at once; otherwise an administrator approves them.
        /// </summary>
        public bool ApproveLocalUserOnRegister { get; set; }

        public bool EnableRegisterUser { get; set; }

        public string DefaultExternalProvider { get; set; }
    }
}
