// Stand-in for the commercial LEADTOOLS imaging SDK (not served by any registry): reads and writes the
// parts of JPEG and PNG files that System.Drawing does not expose (format, JPEG subsampling, XMP, ICC
// profile, IPTC).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Leadtools
{
    internal static class ImageFile
    {
        static readonly byte[] XmpJpegHeader = Encoding.ASCII.GetBytes("http://ns.adobe.com/xap/1.0/\0");
        static readonly byte[] IccJpegHeader = Encoding.ASCII.GetBytes("ICC_PROFILE\0");
        static readonly byte[] PhotoshopHeader = Encoding.ASCII.GetBytes("Photoshop 3.0\0");
        const string XmpPngKeyword = "XML:com.adobe.xmp";

        public static RasterImageFormat Detect(byte[] data)
        {
            if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
            {
                return DetectJpegSubsampling(data);
            }
            if (data.Length >= 8 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                return RasterImageFormat.Png;
            }
            if (data.Length >= 6 && data[0] == 'G' && data[1] == 'I' && data[2] == 'F' && data[3] == '8')
            {
                return RasterImageFormat.Gif;
            }
            if (data.Length >= 2 && data[0] == 'B' && data[1] == 'M')
            {
                return RasterImageFormat.Bmp;
            }
            if (data.Length >= 4 && ((data[0] == 'I' && data[1] == 'I' && data[2] == 42 && data[3] == 0) ||
                                     (data[0] == 'M' && data[1] == 'M' && data[2] == 0 && data[3] == 42)))
            {
                return RasterImageFormat.Tif;
            }
            return RasterImageFormat.Unknown;
        }

        public static bool IsJpeg(RasterImageFormat format) =>
            format == RasterImageFormat.Jpeg || format == RasterImageFormat.Jpeg411 || format == RasterImageFormat.Jpeg422;

        /// <summary>Plain Jpeg for 4:4:4 and grayscale, Jpeg422 for 2x1, Jpeg411 for 2x2 (4:2:0) luma sampling.</summary>
        static RasterImageFormat DetectJpegSubsampling(byte[] data)
        {
            foreach (var segment in JpegSegments(data))
            {
                int m = segment.Marker;
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                {
                    int components = data[segment.Offset + 5];
                    if (components < 3)
                    {
                        return RasterImageFormat.Jpeg;
                    }
                    int sampling = data[segment.Offset + 7];
                    int h = sampling >> 4, v = sampling & 0x0F;
                    if (h == 2 && v == 2) return RasterImageFormat.Jpeg411;
                    if (h == 2 || v == 2) return RasterImageFormat.Jpeg422;
                    return RasterImageFormat.Jpeg;
                }
            }
            return RasterImageFormat.Jpeg;
        }

        internal struct Segment
        {
            public int Marker;
            public int Start;   // offset of the 0xFF marker byte
            public int Offset;  // offset of the segment data (after the length)
            public int Length;  // data length without the length field
        }

        /// <summary>The marker segments before the scan data.</summary>
        static IEnumerable<Segment> JpegSegments(byte[] data)
        {
            int pos = 2;
            while (pos + 4 <= data.Length && data[pos] == 0xFF)
            {
                int marker = data[pos + 1];
                if (marker == 0xD9 || marker == 0xDA)
                {
                    yield break;
                }
                int length = (data[pos + 2] << 8) | data[pos + 3];
                if (length < 2 || pos + 2 + length > data.Length)
                {
                    yield break;
                }
                yield return new Segment { Marker = marker, Start = pos, Offset = pos + 4, Length = length - 2 };
                pos += 2 + length;
            }
        }

        static bool StartsWith(byte[] data, int offset, int length, byte[] prefix)
        {
            if (length < prefix.Length) return false;
            for (int i = 0; i < prefix.Length; i++)
            {
                if (data[offset + i] != prefix[i]) return false;
            }
            return true;
        }

        static byte[] Slice(byte[] data, int offset, int length)
        {
            var result = new byte[length];
            Buffer.BlockCopy(data, offset, result, 0, length);
            return result;
        }

        // ---- PNG ----

        struct Chunk
        {
            public string Type;
            public int Start;   // offset of the length field
            public int Offset;  // offset of the data
            public int Length;
        }

        static IEnumerable<Chunk> PngChunks(byte[] data)
        {
            int pos = 8;
            while (pos + 12 <= data.Length)
            {
                int length = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                if (length < 0 || pos + 12 + length > data.Length)
                {
                    yield break;
                }
                var type = Encoding.ASCII.GetString(data, pos + 4, 4);
                yield return new Chunk { Type = type, Start = pos, Offset = pos + 8, Length = length };
                if (type == "IEND")
                {
                    yield break;
                }
                pos += 12 + length;
            }
        }

        static byte[] Inflate(byte[] data, int offset, int length)
        {
            // zlib stream: 2 header bytes, deflate data, 4 checksum bytes
            using (var input = new MemoryStream(data, offset + 2, length - 2))
            using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                deflate.CopyTo(output);
                return output.ToArray();
            }
        }

        static int IndexOf(byte[] data, int start, int end, byte value)
        {
            for (int i = start; i < end; i++)
            {
                if (data[i] == value) return i;
            }
            return -1;
        }

        // ---- XMP ----

        public static byte[] ReadXmp(byte[] data)
        {
            var format = Detect(data);
            if (IsJpeg(format))
            {
                foreach (var s in JpegSegments(data))
                {
                    if (s.Marker == 0xE1 && StartsWith(data, s.Offset, s.Length, XmpJpegHeader))
                    {
                        return Slice(data, s.Offset + XmpJpegHeader.Length, s.Length - XmpJpegHeader.Length);
                    }
                }
            }
            else if (format == RasterImageFormat.Png)
            {
                foreach (var c in PngChunks(data))
                {
                    if (c.Type != "iTXt") continue;
                    int end = c.Offset + c.Length;
                    int keywordEnd = IndexOf(data, c.Offset, end, 0);
                    if (keywordEnd < 0 || Encoding.ASCII.GetString(data, c.Offset, keywordEnd - c.Offset) != XmpPngKeyword) continue;
                    bool compressed = data[keywordEnd + 1] != 0;
                    int languageEnd = IndexOf(data, keywordEnd + 3, end, 0);
                    int translatedEnd = IndexOf(data, languageEnd + 1, end, 0);
                    int textStart = translatedEnd + 1;
                    return compressed ? Inflate(data, textStart, end - textStart) : Slice(data, textStart, end - textStart);
                }
            }
            return null;
        }

        /// <summary>Puts the XMP packet into a JPEG (APP1) or PNG (iTXt), replacing any XMP there.</summary>
        public static byte[] WriteXmp(byte[] data, byte[] xmp)
        {
            var format = Detect(data);
            var output = new MemoryStream();
            if (IsJpeg(format))
            {
                if (xmp.Length + XmpJpegHeader.Length + 2 > 0xFFFF)
                {
                    throw new RasterException(RasterExceptionCode.InvalidParameter, "XMP packet too large for one JPEG segment");
                }
                var segments = JpegSegments(data).ToList();
                var old = segments.Where(s => s.Marker == 0xE1 && StartsWith(data, s.Offset, s.Length, XmpJpegHeader)).ToList();
                // After SOI and any APP0/APP1 (JFIF, EXIF) that lead the file.
                int insertAt = 2;
                foreach (var s in segments)
                {
                    if (s.Marker != 0xE0 && s.Marker != 0xE1) break;
                    insertAt = s.Offset + s.Length;
                }
                int pos = 0;
                foreach (var s in old.Where(s => s.Start < insertAt))
                {
                    output.Write(data, pos, s.Start - pos);
                    pos = s.Offset + s.Length;
                }
                output.Write(data, pos, insertAt - pos);
                int length = xmp.Length + XmpJpegHeader.Length + 2;
                output.Write(new byte[] { 0xFF, 0xE1, (byte)(length >> 8), (byte)length }, 0, 4);
                output.Write(XmpJpegHeader, 0, XmpJpegHeader.Length);
                output.Write(xmp, 0, xmp.Length);
                pos = insertAt;
                foreach (var s in old.Where(s => s.Start >= insertAt))
                {
                    output.Write(data, pos, s.Start - pos);
                    pos = s.Offset + s.Length;
                }
                output.Write(data, pos, data.Length - pos);
                return output.ToArray();
            }
            if (format == RasterImageFormat.Png)
            {
                var chunks = PngChunks(data).ToList();
                output.Write(data, 0, 8);
                foreach (var c in chunks)
                {
                    if (c.Type == "iTXt" && IsXmpChunk(data, c))
                    {
                        continue;
                    }
                    output.Write(data, c.Start, c.Length + 12);
                    if (c.Type == "IHDR")
                    {
                        var body = new MemoryStream();
                        var keyword = Encoding.ASCII.GetBytes(XmpPngKeyword);
                        body.Write(keyword, 0, keyword.Length);
                        body.Write(new byte[] { 0, 0, 0, 0, 0 }, 0, 5);
                        body.Write(xmp, 0, xmp.Length);
                        WritePngChunk(output, "iTXt", body.ToArray());
                    }
                }
                return output.ToArray();
            }
            throw new RasterException(RasterExceptionCode.FeatureNotSupported, "XMP can only be written to JPEG and PNG files by this stand-in");
        }

        static bool IsXmpChunk(byte[] data, Chunk c)
        {
            int keywordEnd = IndexOf(data, c.Offset, c.Offset + c.Length, 0);
            return keywordEnd > 0 && Encoding.ASCII.GetString(data, c.Offset, keywordEnd - c.Offset) == XmpPngKeyword;
        }

        static void WritePngChunk(Stream output, string type, byte[] body)
        {
            var typeBytes = Encoding.ASCII.GetBytes(type);
            output.Write(new[] { (byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length }, 0, 4);
            output.Write(typeBytes, 0, 4);
            output.Write(body, 0, body.Length);
            uint crc = Crc32(Crc32(0xFFFFFFFF, typeBytes), body) ^ 0xFFFFFFFF;
            output.Write(new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc }, 0, 4);
        }

        static uint[] _crcTable;

        static uint Crc32(uint crc, byte[] bytes)
        {
            if (_crcTable == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                    {
                        c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                    }
                    table[n] = c;
                }
                _crcTable = table;
            }
            foreach (var b in bytes)
            {
                crc = _crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }

        // ---- ICC profile ----

        /// <summary>The embedded ICC profile of a JPEG (APP2 chunks in sequence) or PNG (iCCP), or null.</summary>
        public static byte[] ReadIcc(byte[] data)
        {
            var format = Detect(data);
            if (IsJpeg(format))
            {
                var parts = new SortedDictionary<int, byte[]>();
                foreach (var s in JpegSegments(data))
                {
                    if (s.Marker == 0xE2 && StartsWith(data, s.Offset, s.Length, IccJpegHeader) && s.Length > IccJpegHeader.Length + 2)
                    {
                        int sequence = data[s.Offset + IccJpegHeader.Length];
                        int skip = IccJpegHeader.Length + 2;
                        parts[sequence] = Slice(data, s.Offset + skip, s.Length - skip);
                    }
                }
                return parts.Count == 0 ? null : parts.Values.SelectMany(p => p).ToArray();
            }
            if (format == RasterImageFormat.Png)
            {
                foreach (var c in PngChunks(data))
                {
                    if (c.Type != "iCCP") continue;
                    int nameEnd = IndexOf(data, c.Offset, c.Offset + c.Length, 0);
                    int start = nameEnd + 2;
                    return Inflate(data, start, c.Offset + c.Length - start);
                }
            }
            return null;
        }

        // ---- EXIF ----

        internal struct ExifEntry
        {
            public int Id;
            public int Type;      // TIFF field type 1..12
            public byte[] Value;  // little-endian per element
            public bool Gps;      // from the GPS IFD (ids restart at 0)
        }

        static readonly int[] TypeSizes = { 0, 1, 1, 2, 4, 8, 1, 1, 2, 4, 8, 4, 8 };

        /// <summary>The entries of IFD0 and of its EXIF and GPS IFDs, from a JPEG's APP1 "Exif" segment or a TIFF file.</summary>
        public static List<ExifEntry> ReadExif(byte[] data)
        {
            var result = new List<ExifEntry>();
            var format = Detect(data);
            int start = -1, length = 0;
            if (IsJpeg(format))
            {
                var exifHeader = Encoding.ASCII.GetBytes("Exif\0\0");
                foreach (var s in JpegSegments(data))
                {
                    if (s.Marker == 0xE1 && StartsWith(data, s.Offset, s.Length, exifHeader))
                    {
                        start = s.Offset + 6;
                        length = s.Length - 6;
                        break;
                    }
                }
            }
            else if (format == RasterImageFormat.Tif)
            {
                start = 0;
                length = data.Length;
            }
            if (start < 0 || length < 8)
            {
                return result;
            }
            var tiff = Slice(data, start, length);
            bool little = tiff[0] == 'I';
            int Read16(int o) => little ? tiff[o] | tiff[o + 1] << 8 : tiff[o] << 8 | tiff[o + 1];
            int Read32(int o) => little ? tiff[o] | tiff[o + 1] << 8 | tiff[o + 2] << 16 | tiff[o + 3] << 24 : tiff[o] << 24 | tiff[o + 1] << 16 | tiff[o + 2] << 8 | tiff[o + 3];

            void ReadIfd(int offset, bool gps, int depth)
            {
                if (offset <= 0 || offset + 2 > tiff.Length || depth > 2) return;
                int count = Read16(offset);
                for (int i = 0; i < count; i++)
                {
                    int e = offset + 2 + 12 * i;
                    if (e + 12 > tiff.Length) return;
                    int id = Read16(e), type = Read16(e + 2), n = Read32(e + 4);
                    if (type < 1 || type > 12 || n < 0) continue;
                    int size = TypeSizes[type] * n;
                    int at = size <= 4 ? e + 8 : Read32(e + 8);
                    if (at < 0 || at + size > tiff.Length) continue;
                    if (!gps && (id == 0x8769 || id == 0x8825))
                    {
                        ReadIfd(Read32(e + 8), id == 0x8825, depth + 1);
                        continue;
                    }
                    var value = Slice(tiff, at, size);
                    int unit = type == 5 || type == 10 ? 4 : TypeSizes[type];
                    if (!little && unit > 1)
                    {
                        for (int k = 0; k + unit <= value.Length; k += unit) Array.Reverse(value, k, unit);
                    }
                    result.Add(new ExifEntry { Id = id, Type = type, Value = value, Gps = gps });
                }
            }

            ReadIfd(Read32(4), false, 0);
            return result;
        }

        // ---- IPTC ----

        /// <summary>The IPTC-IIM datasets of record 2 in a JPEG's Photoshop APP13 segment.</summary>
        public static List<KeyValuePair<int, byte[]>> ReadIptc(byte[] data)
        {
            var result = new List<KeyValuePair<int, byte[]>>();
            if (!IsJpeg(Detect(data)))
            {
                return result;
            }
            foreach (var s in JpegSegments(data))
            {
                if (s.Marker != 0xED || !StartsWith(data, s.Offset, s.Length, PhotoshopHeader)) continue;
                int pos = s.Offset + PhotoshopHeader.Length;
                int end = s.Offset + s.Length;
                while (pos + 12 <= end && Encoding.ASCII.GetString(data, pos, 4) == "8BIM")
                {
                    int id = (data[pos + 4] << 8) | data[pos + 5];
                    int nameLength = data[pos + 6];
                    int p = pos + 6 + ((nameLength + 2) & ~1);
                    if (p + 4 > end) break;
                    int size = (data[p] << 24) | (data[p + 1] << 16) | (data[p + 2] << 8) | data[p + 3];
                    p += 4;
                    if (size < 0 || p + size > end) break;
                    if (id == 0x0404)
                    {
                        int q = p;
                        while (q + 5 <= p + size && data[q] == 0x1C)
                        {
                            int record = data[q + 1], dataset = data[q + 2];
                            int length = (data[q + 3] << 8) | data[q + 4];
                            if (q + 5 + length > p + size) break;
                            if (record == 2)
                            {
                                result.Add(new KeyValuePair<int, byte[]>(dataset, Slice(data, q + 5, length)));
                            }
                            q += 5 + length;
                        }
                    }
                    pos = p + ((size + 1) & ~1);
                }
            }
            return result;
        }
    }
}
