namespace QuasaRo.Core.DataExchangePlugin
{
    /// <summary>
    /// Values are fixed event codes and must not be renumbered; None marks no event.
    /// </summary>
    public enum DataExchangeEventEnum : int
    {
        // ReSharper disable InconsistentNaming

        None = -1,

        MediaItemCreated = 59,
        MediaItemStored = 12,
        MediaItemDeleted = 13,
        MediaVersionAltered = 49,
        MetadataStored = 15,

        // The names the core's repositories raise these two events under (CacheEventType.MetadataUpdated,
        // VersionAltered); cache events are matched by name.
        MetadataUpdated = MetadataStored,
        VersionAltered = MediaVersionAltered,

        CreateResource = 1024,
        UpdateResource = 1025,
        DeleteResource = 1026,

        // ReSharper restore InconsistentNaming
    }
}
