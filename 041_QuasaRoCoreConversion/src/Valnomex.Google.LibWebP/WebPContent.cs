using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Valnomex.Google.LibWebP
{
    /// <summary>
    /// A WebP file as its RIFF chunks. Setting a metadata chunk (XMP, EXIF, ICCP) turns a simple file
    /// into the extended format (VP8X) with the matching flags; pixels are decoded and encoded by
    /// libwebp.
    /// </summary>
    public class WebPContent : IDisposable
    {
        private readonly List<WebPChunk> _chunks = new List<WebPChunk>();

        public WebPContent(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WEBP")
            {
                throw new InvalidDataException("Not a WebP file");
            }
            int end = Math.Min(data.Length, 8 + BitConverter.ToInt32(data, 4));
            int pos = 12;
            while (pos + 8 <= end)
            {
                var chunk = new WebPChunk(Encoding.ASCII.GetString(data, pos, 4));
                int size = BitConverter.ToInt32(data, pos + 4);
                if (size < 0 || pos + 8 + size > end)
                {
                    throw new InvalidDataException("Truncated WebP chunk " + chunk.FourCC);
                }
                var payload = new byte[size];
                Buffer.BlockCopy(data, pos + 8, payload, 0, size);
                chunk.SetData(payload);
                _chunks.Add(chunk);
                pos += 8 + size + (size & 1);
            }
            if (_chunks.Count == 0)
            {
                throw new InvalidDataException("WebP file without chunks");
            }
        }

        /// <summary>Reads the stream from its current position to the end.</summary>
        public WebPContent(Stream stream)
            : this(ReadAll(stream))
        {
        }

        private static byte[] ReadAll(Stream stream)
        {
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        /// <summary>The first chunk with this FourCC ("XMP" matches "XMP "), or null.</summary>
        public WebPChunk GetChunk(string fourCC)
        {
            var id = fourCC.PadRight(4);
            var chunk = _chunks.FirstOrDefault(c => c.FourCC == id);
            if (chunk == null)
            {
                return null;
            }
            var copy = new WebPChunk(id);
            copy.SetData(chunk.ToArray());
            return copy;
        }

        /// <summary>Replaces the chunk with the same FourCC, or adds it where the format puts it.</summary>
        public void SetChunk(WebPChunk chunk)
        {
            if (chunk == null)
            {
                throw new ArgumentNullException(nameof(chunk));
            }
            int index = _chunks.FindIndex(c => c.FourCC == chunk.FourCC);
            if (index >= 0)
            {
                _chunks[index] = chunk;
            }
            else
            {
                EnsureExtended();
                switch (chunk.FourCC)
                {
                    case "ICCP":
                        _chunks.Insert(1, chunk);
                        break;
                    case "EXIF":
                        int xmp = _chunks.FindIndex(c => c.FourCC == "XMP ");
                        _chunks.Insert(xmp >= 0 ? xmp : _chunks.Count, chunk);
                        break;
                    default:
                        _chunks.Add(chunk);
                        break;
                }
            }
            UpdateExtendedFlags();
        }

        private void EnsureExtended()
        {
            if (_chunks[0].FourCC == "VP8X")
            {
                return;
            }
            var file = ToArray();
            if (NativeMethods.WebPGetInfo(file, (UIntPtr)file.Length, out var width, out var height) == 0)
            {
                throw new InvalidDataException("Cannot read the WebP image size");
            }
            var header = new byte[10];
            WriteUInt24(header, 4, width - 1);
            WriteUInt24(header, 7, height - 1);
            var vp8x = new WebPChunk("VP8X");
            vp8x.SetData(header);
            _chunks.Insert(0, vp8x);
        }

        private void UpdateExtendedFlags()
        {
            if (_chunks[0].FourCC != "VP8X")
            {
                return;
            }
            var header = _chunks[0].ToArray();
            int flags = header[0] & ~(0x20 | 0x08 | 0x04);
            if (_chunks.Any(c => c.FourCC == "ICCP")) flags |= 0x20;
            if (_chunks.Any(c => c.FourCC == "ALPH") || _chunks.Any(IsLosslessWithAlpha)) flags |= 0x10;
            if (_chunks.Any(c => c.FourCC == "EXIF")) flags |= 0x08;
            if (_chunks.Any(c => c.FourCC == "XMP ")) flags |= 0x04;
            header[0] = (byte)flags;
            _chunks[0].SetData(header);
        }

        private static bool IsLosslessWithAlpha(WebPChunk chunk)
        {
            if (chunk.FourCC != "VP8L")
            {
                return false;
            }
            var data = chunk.ToArray();
            // signature byte, then 14 bits width-1, 14 bits height-1 and the alpha_is_used bit
            return data.Length >= 5 && ((BitConverter.ToUInt32(data, 1) >> 28) & 1) == 1;
        }

        private static void WriteUInt24(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
        }

        /// <summary>The whole file.</summary>
        public byte[] ToArray()
        {
            using (var output = new MemoryStream())
            {
                output.Write(Encoding.ASCII.GetBytes("RIFF"), 0, 4);
                output.Write(new byte[4], 0, 4);
                output.Write(Encoding.ASCII.GetBytes("WEBP"), 0, 4);
                foreach (var chunk in _chunks)
                {
                    var data = chunk.ToArray();
                    output.Write(Encoding.ASCII.GetBytes(chunk.FourCC), 0, 4);
                    output.Write(BitConverter.GetBytes(data.Length), 0, 4);
                    output.Write(data, 0, data.Length);
                    if ((data.Length & 1) == 1)
                    {
                        output.WriteByte(0);
                    }
                }
                var file = output.ToArray();
                Buffer.BlockCopy(BitConverter.GetBytes(file.Length - 8), 0, file, 4, 4);
                return file;
            }
        }

        /// <summary>Decodes the image (first frame of an animation) with libwebp.</summary>
        public WebPPictureObject GetPictureObject()
        {
            var file = ToArray();
            var pixels = NativeMethods.WebPDecodeBGRA(file, (UIntPtr)file.Length, out var width, out var height);
            if (pixels == IntPtr.Zero)
            {
                throw new InvalidDataException("libwebp could not decode the image");
            }
            try
            {
                var buffer = new byte[width * height * 4];
                Marshal.Copy(pixels, buffer, 0, buffer.Length);
                return new WebPPictureObject(width, height, buffer);
            }
            finally
            {
                NativeMethods.WebPFree(pixels);
            }
        }

        /// <summary>Lossy encoding at the quality (0 to 100).</summary>
        public static WebPContent Encode(WebPPictureObject picture, long quality)
        {
            if (picture == null)
            {
                throw new ArgumentNullException(nameof(picture));
            }
            float factor = Math.Max(0, Math.Min(100, quality));
            var size = NativeMethods.WebPEncodeBGRA(picture.Pixels, picture.Width, picture.Height, picture.Width * 4, factor, out var output);
            if (size == UIntPtr.Zero || output == IntPtr.Zero)
            {
                throw new InvalidOperationException("libwebp could not encode the image");
            }
            try
            {
                var data = new byte[(int)size];
                Marshal.Copy(output, data, 0, data.Length);
                return new WebPContent(data);
            }
            finally
            {
                NativeMethods.WebPFree(output);
            }
        }

        public void Dispose()
        {
            _chunks.Clear();
        }
    }
}
