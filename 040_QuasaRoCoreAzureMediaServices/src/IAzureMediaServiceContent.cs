namespace QuasaRo.Core.AzureMediaServices
{
    /// <summary>
    /// Marks content that already lives in the media service, so storing it uploads nothing.
    /// </summary>
    public interface IAzureMediaServiceContent
    {
    }
}
