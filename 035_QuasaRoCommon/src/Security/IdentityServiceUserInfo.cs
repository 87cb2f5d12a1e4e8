namespace QuasaRo.Common.Security
{
    public class IdentityServiceUserInfo
    {
        public string Username { get; set; }

        public bool IsLockedOut { get; set; }

        public bool IsApproved { get; set; }
    }
}
