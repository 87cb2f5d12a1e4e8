/*
 * Bit flags for SAS permissions that can be combined, so Read | Delete is 5.
 */
using System;

namespace QuasaRo.Core.Azure;

[Flags]
public enum SasBlobPermissions
{
    None = 0,
    Read = 1,
    Write = 2,
    Delete = 4,
    List = 8,
    Add = 16,
    Create = 32
}
