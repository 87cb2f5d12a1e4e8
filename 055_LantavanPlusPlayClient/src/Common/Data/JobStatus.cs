namespace Lantavan.Plus.Play.Common.Data
{
    /// <summary>
    /// State of the encoding job of an asset.
    /// </summary>
    public enum JobStatus
    {
        Queued,
        Processing,
        Finished,
        Faulted,
        Canceled
    }
}
