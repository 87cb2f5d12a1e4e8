namespace QuasaRo.Core.Vidispine
{
    /// <summary>
    /// Where the rendition of one format stands on the server.
    /// </summary>
    public enum ConversionStatus
    {
        NotStarted,
        InProgress,
        Completed,
        Failed
    }
}
