/*
 * Encodes queued work as one integer: bits up to 131072 combine as flags for target and scope,
 * where Add is 0 and so means no Remove bit, while values from 262144 up are whole multiples of
 * 262144 naming single operations.
 */
using System;
using JetBrains.Annotations;

namespace QuasaRo.Common.Data
{
    [Flags]
    [PublicAPI]
    public enum QueuedOperations
    {
        // Range for "normal" use, like sync
        Add = 0,
        Remove = 1,
        ByCategory = 2,
        ByCollection = 4,
        Assets = 32,
        InVault = 64,
        All = 128,
        DispatchInRiver = 256,
        PreviousIndex = 512,

        // Combinations of "normal" use
        RemoveAssetsInVault = Remove | Assets | InVault,
        /// <summary>
        /// Combined values, e.g. ReindexAssetsByCategory is 32|2 = 34 and RemoveAssetsInVault is
        /// 1|32|64 = 97.
        /// </summary>
        ReindexAssetsByCategory = Assets | ByCategory,
        AllAssets = Assets | All,
        RemovePreviousIndex = Remove | PreviousIndex,

        EnsureAssetConversions = 1024,
        EnsureAllAssetConversions = EnsureAssetConversions | All,
        EnsureAreaOfInterest = 2048,
        EnsureAllAreaOfInterest = EnsureAreaOfInterest | All,
        /// <summary>
        /// Bit 4096 has no member of its own, so SynchronizeAllAssets (4096|128 = 4224) is the only
        /// value using it.
        /// </summary>
        SynchronizeAllAssets = 4096 | All,
        MediaServiceStorageChangeTier = 8192,
        EnsureAzureImageAnalyzer = 16384,
        EnsureAllAzureImageAnalyzer = EnsureAzureImageAnalyzer | All,
        ApplyConversionRegeneration = 32768,

        ReindexAssetsByCollection = Assets | ByCollection,

        DispatchDataExchange = 65536,
        DispatchPlusProcessor = 131072,
        // Single operations (not flags): multiples of 262144, above the flag bits
        FireLifeCycleEvent = 262144,
        FireMediaItemLifecycleUpdateEntityIdEvent = 524288,
        /// <summary>
        /// Single operations overlap bitwise, e.g. RawProcessing is 3×262144 = 786432 =
        /// 262144|524288, so compare them by equality, not HasFlag.
        /// </summary>
        RawProcessing = 786432,
        PreCreateThumb = 1048576,
        RecalculateMediaFormats = 1310720,
        FireMetaDataChangedAvailableEmailWarning = 1572864,
        FireVaultLifeCycleEvent = 1835008,
        FireCategoryLifeCycleEvent = 2097152,
        UpdateMetadataIndex = 2359296,
        SyncExternalStorage = 2621440,
        RefreshPublishedMedia = 2883584,
        FireUserLifeCycleEvent = 3145728,
        FireMediaItemOperationalUpdated = 3407872,
        ExcelExport = 3670016,
        FireMetaDataChangedEvent = 3932160,
        FireExportHistoryOperationalUpdated = 4194304,
        FireCreateBearerAfterTranscode = 4456448,
        OrphanedItemsCleanup = 4718592,
        ChangeVideoServiceTier = 4980736
    }
}
