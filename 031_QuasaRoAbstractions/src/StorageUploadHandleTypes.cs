using System;

namespace QuasaRo.Abstractions
{
    /// <summary>
    /// Flags: LegacyHandledByStorage (3) equals Delete | SetAsStored.
    /// </summary>
    [Flags]
    public enum StorageUploadHandleTypes
    {
        None = 0,
        Delete = 1,
        SetAsStored = 2,
        LegacyHandledByStorage = 3,
    }
}
