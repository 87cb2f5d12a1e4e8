/*
 * Role flags: View 1, AccessRightsWrite 2, AccessRightsAdmin 4; Contribute is 3 and FullControl 7.
 */
using System;

namespace QuasaRo.Common.Data
{
    [Serializable]
    [Flags]
    public enum VaultRoles
    {
        FullControl = 7,

        Contribute = 3,

        View = 1,

        None = 0,

        AccessRightsWrite = 2,

        AccessRightsAdmin = 4
    }
}
