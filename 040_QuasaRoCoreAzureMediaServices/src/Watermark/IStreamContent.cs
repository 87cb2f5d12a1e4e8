using System.IO;

namespace QuasaRo.Core.Lantavan.Play.Watermark;

/// <summary>
/// A simple content abstraction.
/// </summary>
public interface IStreamContent
{
    /// <summary>
    /// Gets the stream for caller
    /// </summary>
    /// <returns></returns>
    Stream OpenStream();
}
