/*
 * Extracts metadata from WebP binary content. It adds XMP entries from the file's XMP chunk, image
 * width and height from MetadataExtractor's WebP directories, and tags from EXIF IFD0 and SubIFD
 * directories. Results go into a UniqueList, so an entry with the same definition type and name as
 * one already held is not added twice. The stream is read twice, first by WebPContent and then,
 * after rewinding, by MetadataExtractor, so the content source must provide a seekable stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.Collections.Generic;
using QuasaRo.Core.Lib.Xml;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.Analysers.Data;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Logging;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.WebP;
using Valnomex.Google.LibWebP;
using Exception = System.Exception;
using Directory = MetadataExtractor.Directory;

namespace QuasaRo.Core.Conversion
{
    public class WebPAnalyser : IMediaAnalyser
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(WebPAnalyser));

        #region Implementation of IMediaAnalyser

        /// <summary>
        /// Returns null for content that is not binary HTTP content, and an empty list for binary
        /// content whose type is not WebP.
        /// </summary>
        public IList<RawMetadata> ReadMetadata(MediaContent content)
        {
            if (!(content is BinaryHttpMediaContent binaryContent))
            {
                return null;
            }

            return AnalyzeContent(binaryContent);
        }

        private IList<RawMetadata> AnalyzeContent(BinaryHttpMediaContent binaryContent)
        {
            // Entries count as equal when DefinitionType matches and Name matches ignoring case
            // under the current culture.
            // Quiet: an extended file (VP8X + VP8/VP8L) gives one WebPDirectory per chunk; the first (VP8X, the canvas) is kept.
            var metadata = new UniqueList<RawMetadata>((a, b) => a.DefinitionType == b.DefinitionType && string.Equals(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase), true);

            // The comparison lower-cases the whole content type and requires an exact match, so a
            // value with parameters appended would not match.
            if (!binaryContent.ContentType.ToLower().Equals("image/webp"))
            {
                return metadata;
            }

            using (var stream = binaryContent.ContentSource.GetStream())
            {
                using (var content = new WebPContent(stream))
                {
                    // XMP entries are added before any EXIF or size entries.
                    var xmpChunk = content.GetChunk("XMP");
                    if (xmpChunk != null)
                    {
                        var xmp = XmpDocument.FromXmpBytes(xmpChunk.ToArray());
                        metadata.AddRange(xmp.GetRawMetadataFromXmp());
                    }
                }
                // Rewinds the stream because WebPContent has already read it.
                stream.Position = 0;
                var directories = ImageMetadataReader.ReadMetadata(stream);
                foreach (var dir in directories)
                {
                    if (dir is WebPDirectory webPDir)
                    {
                        if (webPDir.ContainsTag(WebPDirectory.TagImageWidth))
                        {
                            // A missing description parses as "0" and is then rejected by the
                            // check below.
                            var width = int.Parse(webPDir.GetDescription(WebPDirectory.TagImageWidth) ?? "0");
                            // A width below 1 skips the rest of this directory, including its
                            // height tag.
                            if (width < 1)
                                continue;
                            metadata.Add(new RawMetadata { DefinitionType = MetadataDefinitionTypes.System, Name = "ImageWidth", Type = MetadataTypes.Integer, Value = width });
                        }
                        if (webPDir.ContainsTag(WebPDirectory.TagImageHeight))
                        {
                            var height = int.Parse(webPDir.GetDescription(WebPDirectory.TagImageHeight) ?? "0");
                            if (height >= 1)
                            {
                                metadata.Add(new RawMetadata { DefinitionType = MetadataDefinitionTypes.System, Name = "ImageHeight", Type = MetadataTypes.Integer, Value = height });
                            }
                        }
                    }
                    else if (dir is ExifIfd0Directory || dir is ExifSubIfdDirectory)
                    {
                        metadata.AddRange(CollectMetadata(dir));
                    }
                }
            }

            return metadata;
        }

        /// <summary>
        /// Tags whose value type has no mapping are logged as an "EXIF - " warning and left out;
        /// every other non-null result is kept.
        /// </summary>
        private List<RawMetadata> CollectMetadata(Directory dir)
        {
            var foundMetadata = new List<RawMetadata>();
            foreach (var dirTag in dir.Tags)
            {
                try
                {
                    var item = GetRawMetadataFromTags(dirTag, dir);
                    if (item == null) continue;

                    foundMetadata.Add(item);
                }
                catch (MissingParserException ex)
                {
                    Log.Warn("EXIF - " + ex.Message);
                }
            }
            return foundMetadata;
        }

        /// <summary>
        /// Returns null for a null tag and for any failure other than MissingParserException. That
        /// exception is rethrown so CollectMetadata can log it in its own format.
        /// </summary>
        private static RawMetadata GetRawMetadataFromTags(Tag tag, Directory dir)
        {
            if (tag == null)
            {
                return null;
            }

            try
            {
                return CreateRawExifMetadata(tag, dir);
            }
            catch (MissingParserException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Warn($"unable to get metadata for tag {tag}", ex);
            }

            return null;
        }

        private static RawMetadata CreateRawExifMetadata(Tag item, Directory dir)
        {
            // Only the three EXIF directory kinds map to a definition type; any other directory
            // gives 0 and a null result.
            var type = dir is ExifIfd0Directory ? MetadataDefinitionTypes.Exif :
                dir is ExifSubIfdDirectory ? MetadataDefinitionTypes.Exif :
                dir is ExifImageDirectory ? MetadataDefinitionTypes.Exif : 0;

            if (type == 0)
            {
                return null;
            }

            // The tag's numeric type id is the key for its stored value in the directory.
            var value = dir.GetObject(item.Type);

            if (value == null)
            {
                return null;
            }

            MetadataTypes vType = 0;
            // The type is chosen by the value's runtime type name; any unlisted type, such as
            // System.Int32 or an array, throws MissingParserException. For example, a Rational
            // value is classed as String, although the object itself is stored unchanged.
            switch (value.GetType().FullName)
            {
                case "System.UInt16":
                case "System.UInt32":
                case "System.UInt64":
                case "System.Char":
                case "System.Byte":
                    {
                        vType = MetadataTypes.Integer;
                    }
                    break;
                case "System.Double":
                case "System.Single":
                    {
                        vType = MetadataTypes.Decimal;
                    }
                    break;
                case "System.DateTime":
                    {
                        vType = MetadataTypes.DateTime;
                    }
                    break;
                case "System.Boolean":
                    {
                        vType = MetadataTypes.Boolean;
                    }
                    break;
                case "System.String":
                case "MetadataExtractor.StringValue":
                case "MetadataExtractor.Rational":
                    {
                        vType = MetadataTypes.String;
                    }
                    break;
                default:
                    throw new MissingParserException("Unknown metadata type " + item.Name + ", type = '" + value.GetType().FullName + "'");
            }

            // Value holds the object exactly as MetadataExtractor returned it; only the Type field
            // reflects the mapping above.
            return new RawMetadata
            {
                Name = item.Name,
                Value = value,
                Type = vType,
                DefinitionType = type
            };
        }

        #endregion
    }
}
