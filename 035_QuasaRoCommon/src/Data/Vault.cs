using System;
using System.Collections.Generic;
using QuasaRo.Common.Security;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// A vault holds media items. MetadataDefinitions, AccessList and CurrentUserRole are filled
    /// only when the VaultPopulationQuery asks for them.
    /// </summary>
    [Serializable]
    public class Vault : IItem<int>
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public VaultSettings Settings { get; set; }

        public DateTime? DeletedDate { get; set; }

        public List<VaultMetadataDefinition> MetadataDefinitions { get; set; }

        public List<VaultAccess> AccessList { get; set; }

        public VaultRoles CurrentUserRole { get; set; }
    }

    /// <summary>
    /// Settings of a vault, stored as JSON with the vault.
    /// </summary>
    [Serializable]
    public class VaultSettings
    {
        /// <summary>
        /// The vault's media can be browsed without logging in (gallery).
        /// </summary>
        public bool IsPublic { get; set; }

        /// <summary>
        /// Publishing the vault's media asks for publish details (where it is used).
        /// </summary>
        public bool RequirePublishDetails { get; set; }
    }

    /// <summary>
    /// A metadata definition used in a vault, with the vault's own rules for it.
    /// </summary>
    [Serializable]
    public class VaultMetadataDefinition
    {
        public MetadataDefinition MetadataDefinition { get; set; }

        public bool IsMandatory { get; set; }
    }

    /// <summary>
    /// The role a claim (user, group, ...) has in a vault.
    /// </summary>
    [Serializable]
    public class VaultAccess : IClaimDescriptor
    {
        public string ClaimType { get; set; }

        public string ClaimValue { get; set; }

        public VaultRoles Role { get; set; }

        public string DisplayName { get; set; }
    }

    [Serializable]
    public class VaultStatistics : IItem<int>
    {
        /// <summary>
        /// The vault's id.
        /// </summary>
        public int Id { get; set; }

        public int NoOfItems { get; set; }

        public int NoOfPublishedItems { get; set; }
    }
}
