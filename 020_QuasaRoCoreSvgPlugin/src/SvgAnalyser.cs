/*
 * Reads the pixel width, the pixel height and the SVG version from SVG content as metadata.
 * ReadMetadata deserializes the root element into SvgData and retries once with a text rewrite
 * when the first parse throws. It takes the size from the width and height attributes through
 * GetSizeFromAttributes and ConvertToPx, and falls back to the third and fourth viewBox numbers.
 * Results are the ImageWidth and ImageHeight entries plus an optional SvgVersion entry. Null means
 * the content is not SVG binary content or no size was found; otherwise a list comes back,
 * possibly empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.Analysers.Data;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.SvgPlugin.Data;

namespace QuasaRo.Core.SvgPlugin
{
    public class SvgAnalyser : IMediaAnalyser
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SvgAnalyser));

        /// <summary>
        /// Fixes "." as the decimal separator so "12.5" parses the same under any thread culture;
        /// it is used with AllowDecimalPoint alone, so signs, exponents and group separators are
        /// rejected.
        /// </summary>
        private static readonly NumberFormatInfo ParseCulture = new NumberFormatInfo
        {
            NumberDecimalSeparator = ".",
        };

        public IList<RawMetadata> ReadMetadata(MediaContent content)
        {
            // Exact string comparison, so a content type carrying parameters is not treated as
            // SVG.
            if (content.ContentType != "image/svg+xml")
                return null;

            // The XML is read from the ContentSource stream that only this content type provides
            // here.
            if (content is not BinaryHttpMediaContent binaryHttpMediaContent)
                return null;

            var metadata = new List<RawMetadata>();

            try
            {
                // With DTDs ignored, entities declared in a DOCTYPE stay undefined, and references
                // to them make the first parse throw; the retry below handles the &ns_ case.
                var xmlSettings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Ignore,
                };
                var xmlSerializer = new XmlSerializer(typeof(SvgData));

                SvgData svg;
                // XmlReader.Create leaves the stream open when the reader is disposed (CloseInput
                // defaults to false), so the retry can still rewind and reread it.
                using (var stream = binaryHttpMediaContent.ContentSource.GetStream())
                {
                    try
                    {
                        using var xmlReader = XmlReader.Create(stream, xmlSettings);
                        svg = xmlSerializer.Deserialize(xmlReader) as SvgData;
                    }
                    catch (Exception) // When failing to parse SVGs with &ns_....
                    {
                        // remove &-characters
                        svg = ModifySvgAndDeserialize(stream, xmlSettings);
                    }
                }
                
                // A null result here, from a non-SvgData result or empty retry text, gives an
                // empty list rather than null.
                if (svg != null)
                {
                    var sizeInMeasurements = GetSizeFromAttributes(svg);
                    // The attributes win; the viewBox is consulted only when width or height is
                    // missing, unparsable, in an unknown unit or within 1e-05 of zero.
                    if (sizeInMeasurements == Size.Empty)
                    {
                        if (!string.IsNullOrEmpty(svg.ViewBox))
                        {
                            var sizeInViewBox = GetSizeFromViewBox(svg.ViewBox);
                            // Only both-zero aborts, so "0 0 100 0" still reports width 100 and
                            // height 0; an unparsable viewBox also lands here, because
                            // GetSizeFromViewBox then returns Size.Empty.
                            if (sizeInViewBox.Width == 0 && sizeInViewBox.Height == 0)
                                return null;
                            
                            // Collect metadata
                            metadata.Add(new RawMetadata
                            {
                                Name = "ImageWidth",
                                DefinitionType = MetadataDefinitionTypes.System,
                                Type = MetadataTypes.Integer,
                                Value = sizeInViewBox.Width // hmmm .NET valuepass as object magically works
                            });
                            metadata.Add(new RawMetadata
                            {
                                Name = "ImageHeight",
                                DefinitionType = MetadataDefinitionTypes.System,
                                Type = MetadataTypes.Integer,
                                Value = sizeInViewBox.Height // hmmm .NET valuepass as object magically works
                            });
                        }
                        else
                        {
                            Log.Debug("Unable to determine width/height of SVG");
                            return null;
                        }
                    }
                    else
                    {
                        // Collect metadata
                        metadata.Add(new RawMetadata
                        {
                            Name = "ImageWidth",
                            DefinitionType = MetadataDefinitionTypes.System,
                            Type = MetadataTypes.Integer,
                            Value = sizeInMeasurements.Width // hmmm .NET valuepass as object magically works
                        });
                        metadata.Add(new RawMetadata
                        {
                            Name = "ImageHeight",
                            DefinitionType = MetadataDefinitionTypes.System,
                            Type = MetadataTypes.Integer,
                            Value = sizeInMeasurements.Height // hmmm .NET valuepass as object magically works
                        });
                    }
                    // The version is added whichever size source was used, and it is passed on as
                    // the raw attribute text.
                    if (!string.IsNullOrEmpty(svg.SvgVersion))
                    {
                        metadata.Add(new RawMetadata
                        {
                            Name = "SvgVersion",
                            DefinitionType = MetadataDefinitionTypes.System,
                            Type = MetadataTypes.String,
                            Value = svg.SvgVersion // hmmm .NET valuepass as object magically works
                        });
                    }
                }

            }
            catch (Exception e)
            {
                // Any failure, including a retry parse that throws or a Position set on a
                // non-seekable stream, is logged at debug level, and the list as built so far is
                // returned.
                Log.Debug("Unable to analyse SVG", e);
            }

            return metadata;
        }

        /// <summary>
        /// Second attempt: it rewinds, reads the whole stream as text and removes the "&amp;" from
        /// attribute values that start with "&amp;ns_. A value such as "&amp;ns_a;" becomes
        /// "ns_a;", so it is no longer an entity reference. The result is parsed with the same
        /// settings.
        /// </summary>
        private static SvgData ModifySvgAndDeserialize(Stream stream, XmlReaderSettings xmlSettings)
        {
            stream.Position = 0; // Just to be sure

            var xmlSerializer = new XmlSerializer(typeof(SvgData));
            string inStreamModified;
            using (var reader = new StreamReader(stream))
            {
                inStreamModified = reader.ReadToEnd();
                // Only the quote-ampersand-ns_ sequence is rewritten; other entity references stay
                // in place and can still fail the parse.
                inStreamModified = inStreamModified.Replace(@"""&ns_", @"""ns_");
            }

            if (string.IsNullOrEmpty(inStreamModified))
                return null;
            
            using var inputStream = new StringReader(inStreamModified);
            using var xmlReader = XmlReader.Create(inputStream, xmlSettings);
            return xmlSerializer.Deserialize(xmlReader) as SvgData;
        }

        /// <summary>
        /// CSS absolute units: 1pt = 4/3 px, 1in = 72pt, 1mm = 72/25.4 pt, 1pc = 12pt.
        /// </summary>
        private const double PtToPx = 4.0 / 3.0;
        private const double InToPt = 72d;
        private const double MmToPt = 72d / 25.4d;
        private const double PcToPt = 12d;

        /// <summary>
        /// Returns Size.Empty when either length is missing, unparsable, in an unknown unit or
        /// within 1e-05 of zero. Otherwise each length is rounded with Math.Round's default to-even
        /// rule, so 10.5 becomes 10 and 11.5 becomes 12, unlike the away-from-zero rounding used
        /// for the viewBox.
        /// </summary>
        public static Size GetSizeFromAttributes(SvgData svg)
        {
            var width = ConvertToPx(svg?.Width);
            var height = ConvertToPx(svg?.Height);
            if (!width.HasValue || !height.HasValue)
                return Size.Empty;
            if (Math.Abs(width.Value) < 1e-05 || Math.Abs(height.Value) < 1e-05)
                return Size.Empty;

            return new Size((int)Math.Round(width.Value), (int)Math.Round(height.Value));
        }

        private static double? ConvertToPx(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;

            // Splits a leading run of digits and dots from the rest, which is taken as the unit.
            // "-5" does not match, "1e3px" gives the unit "e3px", "100%" reaches the default case,
            // and "1.2.3" matches but makes double.Parse throw to the caller.
            var match = Regex.Match(s, @"^\s*(?<value>[\d\.]+)\s*(?<unit>.*)\s*$");
            if (!match.Success)
            {
                Log.Warn($"Unable to parse length string '{s}'");
                return null;
            }
            // Lowering makes units case-insensitive, so "PX" and "Mm" are accepted.
            var unit = match.Groups["unit"].Value.ToLower();
            var value = double.Parse(match.Groups["value"].Value, NumberStyles.AllowDecimalPoint, ParseCulture);

            switch (unit)
            {
                case "px":
                // A bare number is taken as pixels.
                case "":
                    return value;
                case "em":
                    // em and ex use fixed factors of 16 and 8 px.
                    return value * 16.0;
                case "ex":
                    return value * 8.0;
                case "in":
                    // Example: "1in" gives 1 × 72 × 4/3 = 96 px.
                    return value * InToPt * PtToPx;
                case "cm":
                    // Example: "2.54cm" gives 2.54 × 72/25.4 × 10 × 4/3 = 96 px.
                    return value * MmToPt * 10.0 * PtToPx;
                case "mm":
                    return value * MmToPt * PtToPx;
                case "pt":
                    return value * PtToPx;
                case "pc":
                    return value * PcToPt * PtToPx;

                default:
                    Log.Warn($"Unknown unit '{unit}'");
                    return null;
            }
        }

        /// <summary>
        /// Takes the third and fourth numbers of "min-x min-y width height", split on whitespace
        /// and/or commas, and ignores min-x and min-y. For example, "0,0 210.5 99.5" gives 211 ×
        /// 100 with away-from-zero rounding. Fewer than four parts, a negative value or a
        /// non-number throws inside and yields Size.Empty.
        /// </summary>
        internal static Size GetSizeFromViewBox(string viewBox)
        {
            try
            {
                var parts = viewBox.Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries);
                var width = double.Parse(parts[2], NumberStyles.AllowDecimalPoint, ParseCulture);
                var height = double.Parse(parts[3], NumberStyles.AllowDecimalPoint, ParseCulture);

                return new Size((int)Math.Round(width, MidpointRounding.AwayFromZero), (int)Math.Round(height, MidpointRounding.AwayFromZero));
            }
            catch (Exception e)
            {
                Log.Debug("Failed to get width/height from SVG viewBox", e);
                return Size.Empty;
            }
        }
    }
}
