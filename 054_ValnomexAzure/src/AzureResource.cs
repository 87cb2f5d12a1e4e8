/*
 * Models an Azure resource identifier (subscription, resource group, optional provider, name and
 * child) plus an optional tenant, parsed from either a bare id or a portal link. Parse normalizes
 * slashes and fills the properties from one regular expression; ResourceId, GetId, AzurePortalUri
 * and the name helpers rebuild strings from those properties. Equality and hashing ignore TenantId
 * and letter case, so ids parsed from differently cased links compare equal.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

// ReSharper disable once CheckNamespace
namespace Valnomex.Azure
{
    /// <summary>
    ///     Represents a thing in Azure by it's id + tenant.
    /// </summary>
    public class AzureResource
    {
        /// <summary>
        ///     The type of the thing that represent the slots.
        /// </summary>
        public const string ChildTypeSlots = "slots";

        /// <summary>
        ///     The name of the customer-tag that must be added to each and every resource.
        /// </summary>
        public const string CustomerTag = "customer";

        /// <summary>
        ///     The name of the product-tag that must be added to each and every resource.
        /// </summary>
        public const string ProductTag = "product";

        /// <summary>
        ///     The enviroment such as Dev/Test/Demo/LiveMarketing etc.
        /// </summary>
        public const string TierTag = "tier";

        /// <summary>
        /// After Parse, SubscriptionId and ResourceGroup are non-empty, while TenantId, Provider,
        /// Name, ChildType and ChildName are null when the input lacked them.
        /// </summary>
        public string TenantId { get; set; }
        public string SubscriptionId { get; set; }
        public string ResourceGroup { get; set; }
        public string Provider { get; set; }
        public string Name { get; set; }
        public string ChildType { get; set; }
        public string ChildName { get; set; }

        public string ResourceId
        {
            get
            {
                // The Provider test wraps Name and the child part, so without a provider only
                // subscription and group appear; e.g. s, g, Microsoft.Web/sites, app gives
                // "subscriptions/s/resourceGroups/g/providers/Microsoft.Web/sites/app", with no
                // leading slash.
                return "subscriptions/" + SubscriptionId
                       + "/resourceGroups/" + ResourceGroup
                       + (string.IsNullOrEmpty(Provider) ? "" : "/providers/" + Provider
                       + "/" + Name
                       + (string.IsNullOrEmpty(ChildType) || string.IsNullOrEmpty(ChildName)
                           ? ""
                           : "/" + ChildType + "/" + ChildName));
            }
        }

        public Uri AzurePortalUri
        {
            get
            {
                // A portal link needs the tenant, so this is null whenever TenantId is null or
                // empty.
                if (!string.IsNullOrEmpty(TenantId))
                    return new Uri("https://portal.azure.com/#@" + TenantId + "/resource/" + ResourceId);
                return null;
            }
        }

        /// <summary>
        ///     Parses either an id string alone or a full portal link.
        /// </summary>
        /// <param name="azurePortalUri"></param>
        /// <returns></returns>
        public static AzureResource Parse(Uri azurePortalUri)
        {
            if (azurePortalUri == null)
                throw new ArgumentNullException("azurePortalUri");
            return Parse(azurePortalUri.ToString());
        }

        /// <summary>
        ///     Parses either an id string alone or a full portal link.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static AzureResource Parse(string id)
        {
            if (id == null)
                throw new ArgumentNullException("id");

            id = Regex.Replace(id, @"\/+", "/");
            // The pattern is unanchored and matches the first subscriptions segment anywhere. In
            // "https:/portal.azure.com/#@t1/resource/subscriptions/s/resourceGroups/g", tenantId
            // is "t1" because '@' and '#' cannot be part of it. Provider takes two segments, such
            // as "Microsoft.Web/sites", and a child is read only when two more segments follow the
            // name.
            var m = Regex.Match(id,
                @"(:?(?<tenantId>[^\/@\#]+)\/(:?\#)?resource\/)?subscriptions\/(?<subscriptionId>[^\/]+)\/resourceGroups\/(?<resourceGroup>[^\/]+)(:?\/providers\/(?<provider>[^\/]+\/[^\/]+)\/(?<name>[^\/]+)(:?\/(?<childType>[^\/]+)\/(?<childName>[^\/]+))?)?",
                RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new ArgumentException("Failed to parse the id '" + id + "'");

            // Regex groups that did not match yield empty strings, so NullIfEmpty turns them into
            // null for the optional parts.
            return new AzureResource
            {
                TenantId = NullIfEmpty(m.Groups["tenantId"].Value),
                SubscriptionId = m.Groups["subscriptionId"].Value,
                ResourceGroup = m.Groups["resourceGroup"].Value,
                Provider = NullIfEmpty(m.Groups["provider"].Value),
                Name = NullIfEmpty(m.Groups["name"].Value),
                ChildType = NullIfEmpty(m.Groups["childType"].Value),
                ChildName = NullIfEmpty(m.Groups["childName"].Value)
            };
        }

        private static string NullIfEmpty(string s)
        {
            return string.IsNullOrEmpty(s) ? null : s;
        }

        /// <summary>
        /// Any failure, including a null argument or an id that does not match, returns false with
        /// ar set to null instead of throwing.
        /// </summary>
        public static bool TryParse(Uri azurePortalUri, out AzureResource ar)
        {
            try
            {
                ar = Parse(azurePortalUri);
                return true;
            }
            catch
            {
                ar = null;
                return false;
            }
        }

        /// <summary>
        /// The result always starts with "/subscriptions/…", unless the tenant is included, in
        /// which case it starts with "t1/resource". Each later part is added only while leftPart
        /// ranks above the part before it: GetId(AzureResourceId.ResourceGroup) gives
        /// "/subscriptions/s/resourceGroups/g", and the child pair appears only for Child.
        /// </summary>
        public string GetId(AzureResourceId leftPart = AzureResourceId.Child, bool includeTenant = false)
        {
            var sb = new StringBuilder();
            if (includeTenant && !string.IsNullOrWhiteSpace(TenantId))
                sb.Append(TenantId + "/resource");
            sb.Append("/subscriptions/" + SubscriptionId);
            if (leftPart > AzureResourceId.Subscription)
                sb.Append("/resourceGroups/" + ResourceGroup);
            if (leftPart > AzureResourceId.ResourceGroup && Provider != null)
                sb.Append("/providers/" + Provider);
            if (leftPart > AzureResourceId.Provider && Name != null)
                sb.Append("/" + Name);
            // Both child fields must be set; a lone ChildType or ChildName is dropped.
            if (ChildType != null && ChildName != null && leftPart > AzureResourceId.ChildType)
                sb.Append("/" + ChildType + "/" + ChildName);
            return sb.ToString();
        }

        public string GetResourceUrl()
        {
            // Only web sites are known, matched case-insensitively; a null or other provider
            // throws NotSupportedException.
            switch (Provider?.ToLowerInvariant())
            {
                case "microsoft.web/sites":
                    var n = Name;
                    // The check against "slots" is exact and case-sensitive. Slot "staging" of
                    // site "App" gives "app-staging.azurewebsites.net".
                    if (ChildType == ChildTypeSlots)
                        n += "-" + ChildName;
                    return (n + ".azurewebsites.net").ToLowerInvariant();
                default:
                    throw new NotSupportedException("Provider " + Provider + " does not support GetResourceUrl()");
            }
        }

        /// <summary>
        ///     Returns the name as known to the resource.  Sometimes this name may differ from .Name due to Azure stupidity.
        /// </summary>
        /// <returns></returns>
        public string GetResourceName()
        {
            // Uses the same site-and-slot joining as GetResourceUrl but never throws; any other
            // provider just returns Name.
            switch (Provider?.ToLowerInvariant())
            {
                case "microsoft.web/sites":
                    var n = Name;
                    if (ChildType == ChildTypeSlots)
                        n += "-" + ChildName;
                    return n;
                default:
                    return Name;
            }
        }

        /// <summary>
        /// TenantId is not compared. Child fields count only when either side has a ChildName, so a
        /// ChildType without a ChildName is ignored.
        /// </summary>
        protected bool Equals(AzureResource other)
        {
            if (other == null) return false;
            if (!string.Equals(SubscriptionId, other.SubscriptionId, StringComparison.InvariantCultureIgnoreCase))
                return false;
            if (!string.Equals(ResourceGroup, other.ResourceGroup, StringComparison.InvariantCultureIgnoreCase))
                return false;
            if (!string.Equals(Provider, other.Provider, StringComparison.InvariantCultureIgnoreCase))
                return false;
            if (!string.Equals(Name, other.Name, StringComparison.InvariantCultureIgnoreCase))
                return false;
            if (ChildName != null || other.ChildName != null)
            {
                if (!string.Equals(ChildName, other.ChildName, StringComparison.InvariantCultureIgnoreCase))
                    return false;
                if (!string.Equals(ChildType, other.ChildType, StringComparison.InvariantCultureIgnoreCase))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Same as GetId() with its defaults: full id with a leading slash and no tenant.
        /// </summary>
        public override string ToString()
        {
            return GetId();
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((AzureResource) obj);
        }

        /// <summary>
        /// Mirrors Equals by lowercasing each part and leaving out TenantId. The child fields are
        /// mixed in only when ChildName is set, so objects that Equals treats as equal get the same
        /// hash.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = 0;
                hashCode = (hashCode*397) ^ (SubscriptionId != null ? SubscriptionId.ToLowerInvariant().GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (ResourceGroup != null ? ResourceGroup.ToLowerInvariant().GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (Provider != null ? Provider.ToLowerInvariant().GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (Name != null ? Name.ToLowerInvariant().GetHashCode() : 0);
                if (ChildName != null)
                {
                    hashCode = (hashCode*397) ^ (ChildType != null ? ChildType.ToLowerInvariant().GetHashCode() : 0);
                    hashCode = (hashCode*397) ^ (ChildName != null ? ChildName.ToLowerInvariant().GetHashCode() : 0);
                }
                return hashCode;
            }
        }

        /// <summary>
        /// object.Equals handles null on either side before calling the overridden Equals, so
        /// comparing two nulls gives true.
        /// </summary>
        public static bool operator ==(AzureResource left, AzureResource right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(AzureResource left, AzureResource right)
        {
            return !Equals(left, right);
        }
    }

    /// <summary>
    /// GetId compares these values with &gt;, so their order sets how much of the id is kept. Child
    /// is the default, and it is the only value high enough to include the child segment.
    /// </summary>
    public enum AzureResourceId
    {
        Subscription = 1000,
        ResourceGroup = 2000,
        Provider = 3000,
        Name = 4000,
        ChildType = 4500,
        Child = 5000
    }
}
