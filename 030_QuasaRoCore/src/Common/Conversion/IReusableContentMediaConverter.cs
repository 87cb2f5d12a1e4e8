namespace QuasaRo.Core.Common.Conversion
{
    /// <summary>
    /// Marks a converter whose converted content can be reused for other formats of the same
    /// version (the content lives in an external service, not in the conversion output).
    /// </summary>
    public interface IReusableContentMediaConverter
    {
    }
}
