using System;
using System.IO;

namespace QuasaRo.Abstractions
{
    /// <summary>
    /// Represent content either in memory, on disk or remote.
    /// </summary>
    public interface IMediaContentSource : IDisposable
    {
        /// <summary>
        /// Returns range of the content
        /// </summary>
        long Length { get; }

        /// <summary>
        /// The range offset
        /// </summary>
        long Offset { get; }

        /// <summary>
        /// The length of the underlying content
        /// </summary>
        long TotalLength { get; }

        /// <summary>
        /// Getst the stream
        /// </summary>
        /// <returns></returns>
        Stream GetStream();


        /// <summary>
        /// Name property
        /// </summary>
        string Name { get; }
    }
}
