namespace QuasaRo.Client.Query.Parser
{
    /// <summary>
    /// Marks the queries built by the media and media item expression parsers.
    /// </summary>
    public interface IMediaLinqQuery
    {
    }
}
