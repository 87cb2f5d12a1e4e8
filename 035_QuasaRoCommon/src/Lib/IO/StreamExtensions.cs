/*
 * Stream helpers that write ints as hex text and CR LF line endings, synchronously or
 * asynchronously, and that read a fixed byte count or the rest of a seekable stream.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using JetBrains.Annotations;

// ReSharper disable once CheckNamespace
namespace QuasaRo.Common.Lib.IO;

[PublicAPI]
public static class StreamExtensions
{
    private static readonly byte[] NewLine = { 13, 10 };

    public static void WriteIntAsHex(this Stream stream, int val)
    {
        // Lowercase hex with no prefix or padding: 255 writes "ff", and -1 writes its two's
        // complement, "ffffffff".
        var s = val.ToString("x");
        var bytes = Encoding.ASCII.GetBytes(s);
        stream.Write(bytes, 0, bytes.Length);
    }

    public static Task WriteIntAsHexAsync(this Stream stream, int val)
    {
        var s = val.ToString("x");
        var bytes = Encoding.ASCII.GetBytes(s);
        return stream.WriteAsync(bytes, 0, bytes.Length);
    }

    public static void WriteNewLine(this Stream stream)
    {
        stream.Write(NewLine, 0, NewLine.Length);
    }

    public static Task WriteNewLineAsync(this Stream stream)
    {
        return stream.WriteAsync(NewLine, 0, NewLine.Length);
    }

    [SuppressMessage("ReSharper", "ExceptionNotDocumentedOptional")]
    public static int ReadExact(this Stream stream, byte[] buffer, int offset, int count)
    {
        var totalRead = 0;
        // Read may return fewer bytes than asked, so this loops until count is reached or Read
        // returns 0 at end of stream, which returns the shorter total.
        while (totalRead < count)
        {
            var numRead = stream.Read(buffer, offset + totalRead, count - totalRead);

            switch (numRead)
            {
                case 0:
                    return totalRead;
                case < 0:
                    throw new ApplicationException("Read returned " + numRead);
            }

            totalRead += numRead;
        }

        return totalRead;
    }

    public static byte[] ReadAll(this Stream stream)
    {
        // The buffer is sized from the current position to the end, so the stream must support
        // Length and Position; if fewer bytes arrive, the tail stays zero.
        var result = new byte[stream.Length - stream.Position];

        stream.ReadExact(result, 0, result.Length);

        return result;
    }
}
