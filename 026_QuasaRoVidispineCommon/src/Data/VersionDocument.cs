/*
 * Maps the service's version response, which lists component versions, system MAC addresses and
 * licence details such as quotas, codec permissions and contact fields. GetVersion picks one
 * component from that list by name and turns its version text into a System.Version. QuotaTuple
 * adds Exceeded, which compares the allowed and current counts of a licence quota.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace QuasaRo.Vidispine.Common.Data
{
    [DataContract]
    public class VersionDocument : DocumentBase
    {
        [DataMember(Name = "component")]
        public List<Component> Component;

        [DataMember(Name = "systemInfo")]
        public SystemInfo SystemInfo;

        [DataMember(Name = "licenseInfo")]
        public LicenseInfo LicenseInfo;
    }

    public static class VersionDocumentExtensions
    {
        public static Version GetVersion(this VersionDocument doc, string componentName)
        {
            // Name matching ignores case under the invariant culture. The first match wins, and a
            // missing component returns null. Component must be non-null, since FirstOrDefault
            // throws on a null list.
            var component = doc.Component.FirstOrDefault(
                c => string.Equals(c.Name, componentName, StringComparison.InvariantCultureIgnoreCase));
            if (component == null)
                return null;

            // The text must start with major.minor, then an optional .revision, then a hyphen, and
            // everything after the hyphen is ignored. For example, "4.2.1-b7" gives 4.2.1 and
            // "5.0-x" gives 5.0.0, while "5.0" throws below.
            var match = Regex.Match(component.Version, @"^(?<major>\d+)\.(?<minor>\d+)(?:\.(?<revision>\d+))?-(?<patch>.*)");
            if (!match.Success)
                throw new Exception("Failed to parse version for component " + component.Name + ": '" + component.Version + "'");

            // Digit runs too large for int make int.Parse throw an OverflowException.
            var major = int.Parse(match.Groups["major"].Value);
            var minor = int.Parse(match.Groups["minor"].Value);
            var rev = 0;
            var revision = match.Groups["revision"].Value;
            if (!string.IsNullOrWhiteSpace(revision))
                rev = int.Parse(revision);

            return new System.Version(major, minor, rev);
        }
    }

    [DataContract]
    public class Component
    {
        [DataMember(Name = "name")]
        public string Name;

        [DataMember(Name = "siteId", IsRequired = false)]
        public string SiteId;

        [DataMember(Name = "version")]
        public string Version;
    }

    [DataContract]
    public class SystemInfo
    {
        [DataMember(Name = "macaddress")]
        public List<string> MacAddress;
    }

    [DataContract]
    public class LicenseInfo
    {
        /// <summary>
        /// Reuses the SystemInfo shape, so the addresses sit in its MacAddress list.
        /// </summary>
        [DataMember(Name = "macaddresses")]
        public SystemInfo MacAddresses;

        [DataMember(Name = "storageNumber")]
        public QuotaTuple StorageNumber;

        [DataMember(Name = "userNumber")]
        public QuotaTuple UserNumber;

        [DataMember(Name = "itemNumber")]
        public QuotaTuple ItemNumber;

        [DataMember(Name = "transcoderNumber")]
        public QuotaTuple TranscoderNumber;

        [DataMember(Name = "endCustomerCompanyname")]
        public string EndCustomerCompanyname;

        [DataMember(Name = "endCustomerCompanyContactEmail")]
        public string EndCustomerCompanyContactEmail;

        [DataMember(Name = "resellerCompanyName")]
        public string ResellerCompanyName;

        [DataMember(Name = "resellerCompanyContactEmail")]
        public string ResellerCompanyContactEmail;

        [DataMember(Name = "licenseStatus")]
        public string LicenseStatus;

        [DataMember(Name = "codecStatus")]
        public CodecStatus CodecStatus;

        [DataMember(Name = "licenseType")]
        public string LicenseType;
    }

    [DataContract]
    public class QuotaTuple
    {
        [DataMember(Name = "allowed")]
        public int Allowed;

        [DataMember(Name = "current")]
        public int Current;

        /// <summary>
        /// A negative Allowed never counts as exceeded; otherwise reaching the limit does. So
        /// Allowed 10 with Current 10 gives true, and Allowed -1 with Current 500 gives false.
        /// </summary>
        public bool Exceeded { get { return Allowed > -1 && Allowed <= Current; } }
    }

    [DataContract]
    public class CodecStatus
    {
        [DataMember(Name = "codec")]
        public List<CodecInfo> Codec;
    }

    [DataContract]
    public class CodecInfo
    {
        [DataMember(Name = "encode")]
        public bool Encode;

        [DataMember(Name = "decode")]
        public bool Decode;

        [DataMember(Name = "name")]
        public string Name;
    }
}
