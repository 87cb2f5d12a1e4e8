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
        // Names the uploads, storages and jobs use for the same flags.
        NotHandled = None,
        NormalTransfer = None,
        UploadDeleteHandled = Delete,
        VersionHasStorage = SetAsStored,
        All = Delete | SetAsStored,
        HandledByStorageOutputOnly = LegacyHandledByStorage,
        HandledByAWorkerProcess = Delete | SetAsStored,
        /// <summary>
        /// The upload is not there (any more).
        /// </summary>
        DoesNotExist = 4,
    }
}
