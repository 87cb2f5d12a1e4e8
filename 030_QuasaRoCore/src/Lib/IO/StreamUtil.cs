using System.IO;

namespace QuasaRo.Core.Lib.IO
{
    public static class StreamUtil
    {
        private const int RandomAccessBufferSize = 32 * 1024;

        /// <summary>
        /// True for streams that seek without going back to their source: memory, files and the
        /// buffered wrapper (also beneath a NetReadStream).
        /// </summary>
        public static bool IsStreamEfficientForRandomAccess(Stream stream)
        {
            while (stream is NetReadStream netReadStream)
            {
                stream = netReadStream.InnerStream;
            }
            return stream is MemoryStream || stream is FileStream || stream is PartialBufferedStream;
        }

        /// <summary>
        /// The stream itself when it is efficient for random access, else a buffered wrapper of it.
        /// </summary>
        public static Stream MakeStreamEfficientForRandomAccess(Stream stream)
        {
            return IsStreamEfficientForRandomAccess(stream) ? stream : new PartialBufferedStream(stream, 0, RandomAccessBufferSize);
        }
    
        /// <summary>
        /// True when both streams hold the same bytes from their current positions to their ends.
        /// </summary>
        public static bool CompareStreams(this Stream stream, Stream other)
        {
            var buffer1 = new byte[RandomAccessBufferSize];
            var buffer2 = new byte[RandomAccessBufferSize];
            while (true)
            {
                var read1 = ReadFully(stream, buffer1);
                var read2 = ReadFully(other, buffer2);
                if (read1 != read2)
                    return false;
                if (read1 == 0)
                    return true;
                for (var i = 0; i < read1; i++)
                {
                    if (buffer1[i] != buffer2[i])
                        return false;
                }
            }
        }

        private static int ReadFully(Stream stream, byte[] buffer)
        {
            var total = 0;
            int read;
            while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
                total += read;
            return total;
        }
    }
}
