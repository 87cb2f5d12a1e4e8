/*
 * Finds and extracts the JPEG preview stored inside raw camera files, and turns their EXIF
 * metadata into Leadtools tag records. TryExtractEmbeddedJpegStream asks SelectDirectory for the
 * best metadata directory describing an embedded JPEG. It then checks that directory's byte range
 * against the stream and copies those bytes into a MemoryStream. GetContentSourceStream returns
 * that preview for raw content and the plain source stream otherwise. ExtractExifMetadata gathers
 * IFD0, GPS and one EXIF sub-IFD, and pairs getType with getBytes to encode each tag value.
 */
using Leadtools;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Logging;
using Directory = MetadataExtractor.Directory;

namespace QuasaRo.Core.Conversion
{
    public static class RawFormatUtil
    {
        static ILog log = LogManager.GetLogger(typeof(RawFormatUtil));

        /// <summary>
        /// These are the same three content types as in RawFormatConverter, but IsRawFormat
        /// compares without lowercasing, so a type stored as "IMAGE/X-CANON-CR2" is not treated as
        /// raw here.
        /// </summary>
        static List<String> _rawFormats = new List<string>() { "image/x-canon-cr", "image/x-canon-cr2", "image/x-nikon-nef" };
        /// <summary>
        /// Compression tag values accepted by SelectDirectory; a directory with no compression tag
        /// is not filtered by this list.
        /// </summary>
        static List<Int32> _jpegCompressions = new List<int>() {6, 7, 99};
        
        public static Boolean IsRawFormat(this BinaryHttpMediaContent content)
        {
            return _rawFormats.Contains(content.ContentType);
        }

        /// <summary>
        /// Prefers the embedded preview for raw content; when the type is not raw or extraction
        /// fails, the full source stream is returned instead.
        /// </summary>
        public static Stream GetContentSourceStream(this BinaryHttpMediaContent content)
        {
            Stream stream;
            if (content.IsRawFormat() && content.TryExtractEmbeddedJpegStream(out stream))
                return stream;
            return content.ContentSource.GetStream();
        }

        /// <summary>
        /// Gets a stream from ContentSource and seeks it itself, so it needs no position set by the
        /// caller. Returns false, with stream null, when no directory qualifies or the bytes end
        /// early.
        /// </summary>
        public static bool TryExtractEmbeddedJpegStream(this BinaryHttpMediaContent content, out Stream stream)
        {
            stream = null;
            var contentStream = content.ContentSource.GetStream();
            Directory md = SelectDirectory(contentStream);
            if (md != null && IsWithinStream(md, contentStream.Length))
            {
                int length = getLength(md);
                contentStream.Position = getOffset(md);
                byte[] embeddedJpeg = new byte[length];
                int read = 0;
                // Read may return fewer bytes than asked, so this loops until the whole range is
                // filled; a zero return before then means the stream ended early and extraction
                // fails.
                while (read < length)
                {
                    int n = contentStream.Read(embeddedJpeg, read, length - read);
                    if (n <= 0)
                        return false;
                    read += n;
                }

                stream = new MemoryStream(embeddedJpeg);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Candidates are directories with thumbnail offset and length tags, followed by those with
        /// strip offsets and byte counts. A directory with both kinds is listed twice, which does
        /// not change the result. Among candidates that pass the filters, the longest wins, e.g. a
        /// 20,000-byte thumbnail loses to a 1,500,000-byte strip. Returns null when none qualify.
        /// </summary>
        private static Directory SelectDirectory(Stream contentStream)
        {
            Directory md = null;
            var metadata = ImageMetadataReader.ReadMetadata(contentStream);
            var jpgMDs = metadata.Where(d => d.ContainsTag(ExifThumbnailDirectory.TagThumbnailOffset) && d.ContainsTag(ExifThumbnailDirectory.TagThumbnailLength)).ToList();
            jpgMDs.AddRange(metadata.Where(d => d.ContainsTag(ExifDirectoryBase.TagStripOffsets) && d.ContainsTag(ExifDirectoryBase.TagStripByteCounts)));
            foreach (var jpgMd in jpgMDs)
            {
                if (jpgMd.ContainsTag(ExifDirectoryBase.TagCompression) &&
                    !_jpegCompressions.Contains(jpgMd.GetInt32(ExifDirectoryBase.TagCompression)))
                    continue;

                // Strip directories carrying tag 50885 or 50752 are skipped; directories without
                // strip byte counts are not checked for these tags.
                if (jpgMd.ContainsTag(ExifDirectoryBase.TagStripByteCounts) && 
                    (jpgMd.ContainsTag(50885) || jpgMd.ContainsTag(50752)))
                    continue;

                if (!IsWithinStream(jpgMd, contentStream.Length))
                    continue;

                // The first qualifying directory seeds md; later ones replace it only when
                // strictly longer, so on equal lengths the earliest one is kept.
                if (md == null)
                    md = jpgMd;
                if (getLength(jpgMd) > getLength(md))
                    md = jpgMd;
            }
            return md;
        }

        /// <summary>
        /// Checks the thumbnail length tag first and falls back to the strip byte counts tag;
        /// getOffset makes the same choice between the offset tags.
        /// </summary>
        private static int getLength(Directory dir)
        {
            return dir.ContainsTag(ExifThumbnailDirectory.TagThumbnailLength) ?
                dir.GetInt32(ExifThumbnailDirectory.TagThumbnailLength) : dir.GetInt32(ExifDirectoryBase.TagStripByteCounts);
        }

        /// <summary>
        /// Offset and length are widened to long so their sum cannot overflow. Example: offset
        /// 1,000 and length 500 in a 1,400-byte stream give 1,500 &gt; 1,400, so the range is
        /// rejected; a zero length or a negative offset is rejected too.
        /// </summary>
        private static bool IsWithinStream(Directory dir, long streamLength)
        {
            long offset = getOffset(dir);
            long length = getLength(dir);
            return offset >= 0 && length > 0 && offset + length <= streamLength;
        }

        private static int getOffset(Directory dir)
        {
            return dir.ContainsTag(ExifThumbnailDirectory.TagThumbnailOffset) ?
                dir.GetInt32(ExifThumbnailDirectory.TagThumbnailOffset) : dir.GetInt32(ExifDirectoryBase.TagStripOffsets);
        }

        /// <summary>
        /// Returns tag records from IFD0, GPS and one EXIF sub-IFD; IFD0 and GPS directories keep
        /// the reader's order, and the sub-IFD is appended last.
        /// </summary>
        public static List<RasterTagMetadata> ExtractExifMetadata(this BinaryHttpMediaContent content)
        {
            List<RasterTagMetadata> rasterTagMetaDataList = new List<RasterTagMetadata>();

            var metadata = ImageMetadataReader.ReadMetadata(content.ContentSource.GetStream()).ToList();

            var exifSubIfdDirectories = metadata.OfType<ExifSubIfdDirectory>().ToList();
            ExifSubIfdDirectory exifSubIfdDirectory = exifSubIfdDirectories.FirstOrDefault();
            // When any sub-IFD has a NewSubfileType tag, the first one whose value is 0 is used;
            // if none has 0, no sub-IFD is included.
            if (exifSubIfdDirectories.Any(d => d.ContainsTag(ExifDirectoryBase.TagNewSubfileType)))
            {
                exifSubIfdDirectory = exifSubIfdDirectories.FirstOrDefault(d => d.ContainsTag(ExifDirectoryBase.TagNewSubfileType) && d.GetInt32(ExifDirectoryBase.TagNewSubfileType) == 0);
            }


            metadata = metadata.Where(d => d is ExifIfd0Directory || d is GpsDirectory).ToList();
            if (exifSubIfdDirectory != null)
                metadata.Add(exifSubIfdDirectory);
            foreach (var dir in metadata)
            {
                foreach (var tag in dir.Tags)
                {
                    // Each tag is tried on its own, so a value getBytes cannot encode is logged
                    // and skipped while the other tags are still extracted.
                    try
                    {
                        var data = dir.GetObject(tag.Type);
                        if (data == null) continue;
                        if (tag.Type == ExifDirectoryBase.TagImageWidth || tag.Type == ExifDirectoryBase.TagImageHeight)
                            continue;
                        var dataType = getType(data);
                        var bytes = getBytes(data);
                        // Values that encode to no bytes, such as an empty array, are not added.
                        if (bytes.Length != 0)
                            rasterTagMetaDataList.Add(new RasterTagMetadata(tag.Type, dataType, bytes));
                    }
                    catch (Exception e)
                    {
                        log.Error("Extraction of Exif metadata tag failed!", e);
                    }
                }
            }
            return rasterTagMetaDataList;
        }

        /// <summary>
        /// Reverses in place the array getBytes returns, which for a Byte[] value is the value's
        /// own array.
        /// </summary>
        private static byte[] getReverseBytes(object data)
        {
            var bytes = getBytes(data);
            Array.Reverse(bytes);
            return bytes;
        }

        /// <summary>
        /// Encodes a value by its runtime type name, in BitConverter's byte order for the running
        /// machine. Arrays are flattened element by element, e.g. a UInt16[] of 3 items gives 6
        /// bytes. Unlisted types are unboxed as Int32, which throws for any other type;
        /// ExtractExifMetadata catches that per tag.
        /// </summary>
        private static byte[] getBytes(object data)
        {
            switch (data.GetType().Name)
            {
                case "UInt16":
                    return BitConverter.GetBytes((UInt16)data);
                case "UInt32":
                    return BitConverter.GetBytes((UInt32)data);
                case "Int16":
                    return BitConverter.GetBytes((Int16)data);
                case "Int32":
                    return BitConverter.GetBytes((Int32)data);
                case "UInt16[]":
                    return ((UInt16[])data).SelectMany(BitConverter.GetBytes).ToArray();
                case "UInt32[]":
                    return ((UInt32[])data).SelectMany(BitConverter.GetBytes).ToArray();
                case "Int16[]":
                    return ((Int16[])data).SelectMany(BitConverter.GetBytes).ToArray();
                case "Int32[]":
                    return ((Int32[])data).SelectMany(BitConverter.GetBytes).ToArray();
                case "StringValue":
                    return ((StringValue)data).Bytes;
                // A rational becomes 8 bytes, numerator then denominator, each cast to int; e.g.
                // 1/250 gives the 4 bytes of 1 followed by the 4 bytes of 250.
                case "Rational":
                    var rl = BitConverter.GetBytes((int)((Rational)data).Numerator).ToList();
                    rl.AddRange(BitConverter.GetBytes((int)((Rational)data).Denominator));
                    return rl.ToArray();
                case "Rational[]":
                    return ((Rational[])data).SelectMany(r =>
                                {
                                    var rl2 = BitConverter.GetBytes((int)r.Numerator).ToList();
                                    rl2.AddRange(BitConverter.GetBytes((int)r.Denominator));
                                    return rl2.ToArray();
                                }).ToArray();
                case "Byte[]":
                    return ((byte[])data);
                default:
                    return BitConverter.GetBytes((Int32)data);
            }

        }

        /// <summary>
        /// Must stay in step with getBytes: both switch on the same type names, and rationals are
        /// typed SRational to match the signed ints getBytes writes.
        /// </summary>
        private static RasterTagMetadataDataType getType(object data)
        {
            // Array values take the type of their elements; unlisted values are typed Undefined.
            switch (data.GetType().Name)
            {
                case "UInt16":
                case "UInt16[]":
                    return RasterTagMetadataDataType.Short;
                case "UInt32":
                case "UInt32[]":
                    return RasterTagMetadataDataType.Long;
                case "Int16":
                case "Int16[]":
                    return RasterTagMetadataDataType.SShort;
                case "Int32":
                case "Int32[]":
                    return RasterTagMetadataDataType.SLong;
                case "StringValue":
                    return RasterTagMetadataDataType.Ascii;
                case "Rational":
                case "Rational[]":
                    return RasterTagMetadataDataType.SRational;
                default:
                    return RasterTagMetadataDataType.Undefined;
            }
        }
    }
}
