/*
 * Flags for the parts of a vault to save; All is 1|2|4 = 7.
 */
using System;

namespace QuasaRo.Common.Data
{
    [Flags]
    public enum VaultServiceSaveOptions
    {
        Vault = 1,
        MetadataDefinitions = 2,
        AccessRights = 4,

        All = Vault | MetadataDefinitions | AccessRights
    }
}
