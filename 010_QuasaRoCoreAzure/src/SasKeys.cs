using System.Collections.Generic;

namespace QuasaRo.Core.Azure;

/// <summary>
/// Query-string parameter names used in SAS tokens.
/// </summary>
public static class SasKeys
{
    public const string StorageServicesVersion = "sv";
    public const string StartTime = "st";
    public const string ExpiryTime = "se";
    public const string Resource = "sr";
    public const string Permissions = "sp";
    public const string IpRange = "sip";
    public const string Protocol = "spr";
    public const string Signature = "sig";

    private static IEnumerable<string> _all;

    /// <summary>
    /// Every SAS parameter name, so a SAS can be stripped from a query string.
    /// </summary>
    public static IEnumerable<string> All => _all ?? (_all = new[] { StorageServicesVersion, StartTime, ExpiryTime, Resource, Permissions, IpRange, Protocol, Signature });
}
