using QuasaRo.Common.Security;

namespace QuasaRo.UI.Mvc.Areas.Setup.Steps
{
    /// <summary>
    /// A claim (type and value) that stands for a user or group, with the name shown for it.
    /// </summary>
    public class IdentityDescriptor : IClaimDescriptor
    {
        public string ClaimType { get; set; }

        public string ClaimValue { get; set; }

        public string DisplayName { get; set; }
    }
}
