/*
 * Pairs a claim type and claim value with a GlobalRoles value and a display name. All four
 * properties are marked for data-contract serialization.
 */
using System;
using System.Runtime.Serialization;
using QuasaRo.Common.Security;

namespace QuasaRo.Common.Data
{
    [Serializable]
    [DataContract]
    public class GlobalRoleIdentity : IClaimDescriptor
    {
        [DataMember]
        public string ClaimType { get; set; }

        [DataMember]
        public string ClaimValue { get; set; }

        [DataMember]
        public GlobalRoles Roles { get; set; }

        [DataMember]
        public string DisplayName { get; set; }


        public GlobalRoleIdentity()
        {
        }

        /// <summary>
        /// Leaves ClaimType null and stores the identity string as ClaimValue.
        /// </summary>
        public GlobalRoleIdentity(string identity, GlobalRoles roles = GlobalRoles.None)
            : this(null, identity, roles)
        {
        }

        /// <summary>
        /// Roles defaults to None. DisplayName stays null here and is set through its setter or the
        /// copy constructor.
        /// </summary>
        public GlobalRoleIdentity(string claimType, string claimValue, GlobalRoles roles = GlobalRoles.None)
        {
            ClaimType = claimType;
            ClaimValue = claimValue;
            Roles = roles;
        }

        public GlobalRoleIdentity(GlobalRoleIdentity identity)
        {
            ClaimType = identity.ClaimType;
            ClaimValue = identity.ClaimValue;
            Roles = identity.Roles;
            DisplayName = identity.DisplayName;
        }
    }
}
