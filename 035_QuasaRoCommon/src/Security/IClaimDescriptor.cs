/*
 * A claim as a type and value pair, plus a name for display.
 */
namespace QuasaRo.Common.Security
{
    public interface IClaimDescriptor
    {
        string ClaimType { get; set; }
        string ClaimValue { get; set; }

        string DisplayName { get; set; }
    }
}
