/*
 * Convenience helpers that open a source's stream, read or copy it through IOUtil, and dispose it
 * afterwards.
 */
using System.IO;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.IO;

namespace QuasaRo.Core.Common.Data
{
    public static class MediaContentSourceExtensions
    {
        public static byte[] GetBytes(this IMediaContentSource contentSource)
        {
            // The using block disposes whatever GetStream returns, which for
            // StreamedMediaContentSource is the wrapped stream itself.
            using (var stream = contentSource.GetStream())
            {
                return IOUtil.ReadStream(stream);
            }
        }

        public static void WriteToStream(this IMediaContentSource contentSource, Stream output)
        {
            using (var stream = contentSource.GetStream())
            {
                IOUtil.CopyStream(stream, output);
            }
        }
    }
}
