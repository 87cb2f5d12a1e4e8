namespace QuasaRo.Web.Security
{
    /// <summary>
    /// An external login of a local user: the provider and the user's key at that provider.
    /// </summary>
    public class LoginInfo
    {
        public string LoginProvider { get; set; }
        public string ProviderKey { get; set; }
    }
}
