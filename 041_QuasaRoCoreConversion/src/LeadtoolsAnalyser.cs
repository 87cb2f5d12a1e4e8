/*
 * Reads image metadata from binary HTTP media content with Leadtools codecs. ReadMetadata accepts
 * only BinaryHttpMediaContent and passes it to AnalyzeContent. AnalyzeContent opens the content
 * stream and loads the image with its metadata. It then gathers width, height, IPTC comments, EXIF
 * tags and, when enabled, XMP into a list compared by definition type and case-insensitive name. A
 * missing parser skips only that item, while a load or read failure returns null, and unsupported
 * content gets an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.Collections.Generic;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.Analysers.Data;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.Lib.IO;
using QuasaRo.Core.Lib.Xml;
using QuasaRo.Core.Telemetry;
using Leadtools;
using Leadtools.Codecs;

namespace QuasaRo.Core.Conversion
{
	public class LeadtoolsAnalyser : IMediaAnalyser
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(LeadtoolsAnalyser));

		public LeadtoolsAnalyser()
		{
			// The license is registered on every construction, before any codec is created.
			LeadtoolsLicenseUtil.RegisterLicense();
		}

		public IList<RawMetadata> ReadMetadata(MediaContent content)
		{
			var binaryContent = content as BinaryHttpMediaContent;
			if (binaryContent == null)
			{
				return null;
			}
			return AnalyzeContent(binaryContent);
		}

		private IList<RawMetadata> AnalyzeContent(BinaryHttpMediaContent binaryContent)
		{
			using (var telemetry = Track.StartMeasureEvent("AnalyzeContent"))
			{
				// Two entries match when their definition types are equal and their names are
				// equal ignoring case under the current culture, e.g. "ImageWidth" and
				// "imagewidth".
				var result = new UniqueList<RawMetadata>(
					(a, b) =>
					a.DefinitionType == b.DefinitionType && string.Equals(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
				// Unsupported content returns an empty list, which differs from the null returned
				// after a load or read failure.
				if (!LeadtoolsUtil.IsSupportedContentType(binaryContent.ContentType, binaryContent.Name))
				{
					return result;
				}
				Stream stream = null;
				try
				{
					stream = binaryContent.ContentSource.GetStream();
					string telemetryMetadata = stream.GetType().FullName;
					// The stream may be replaced by one suited to random access; telemetry then
					// records both type names, and the finally block disposes the current stream.
					Stream newStream = StreamUtil.MakeStreamEfficientForRandomAccess(stream);
					if (!ReferenceEquals(newStream, stream))
					{
						stream = newStream;
						telemetryMetadata = $"{telemetryMetadata} optimized to {stream.GetType().FullName}";
					}

					telemetry.Properties.Add("contentSourceStream", telemetryMetadata);
					telemetry.AddElapsedMetric("Stream retrieved");

					using (var codecs = new RasterCodecs())
					{
						// A false value marks a RAW format, whose tags are replaced below.
						bool isExif = !RawFormatUtil.IsRawFormat(binaryContent);
						bool groupsSupported;
						bool formatSupported;
						// The two flags report whether comments and tags could be read; they are
						// only checked after the RAW tag replacement.
						using (var image = codecs.TryLoadWithMetadata(stream, true, true, out groupsSupported, out formatSupported))
						{
							if (image == null)
							{
								Log.Warn("Could not load image.");
								return null;
							}
							// In case of RAW formats exifs found in the embedded thumbnail will not show up in the RasterCodec metadata handling
							// So replace the tag metadata with self extracted exif values
							if (!isExif)
							{
								image.Tags.Clear();
								RawFormatUtil.ExtractExifMetadata(binaryContent).ForEach(bc =>
								{
									image.Tags.Add(bc);
								});
							}
							try
							{
								if (!groupsSupported || !formatSupported)
								{
									var msg = "Cannot load Metadata ";
									// The flags are summed as groups 1 and format 2, e.g.
									// groupsSupported true with formatSupported false gives 1 and
									// reports "comments"; the sum 3 cannot occur inside this
									// branch, and the warning does not stop the analysis.
									switch ((groupsSupported ? 1 : 0) + (formatSupported ? 2 : 0))
									{
										case 0:
											msg += "comments and tags";
											break;
										case 1:
											msg += "comments";
											break;
										case 2:
											msg += "tags";
											break;
									}
									msg += " from media '" + binaryContent.MediaContentReferenceId + "'.";
									Log.Warn(msg);
								}
								// Width and height are always added as System integer entries
								// before any parsed metadata, so a later parsed entry with the
								// same type and name meets these under the list's comparison.
								result.Add(new RawMetadata
								{
									Name = "ImageWidth",
									DefinitionType = MetadataDefinitionTypes.System,
									Value = image.Width,
									Type = MetadataTypes.Integer
								});
								result.Add(new RawMetadata
								{
									Name = "ImageHeight",
									DefinitionType = MetadataDefinitionTypes.System,
									Value = image.Height,
									Type = MetadataTypes.Integer
								});
								// A missing parser for one comment is logged with the source name
								// and only that comment is skipped; a null result from a parser is
								// skipped silently.
								foreach (RasterCommentMetadata comment in image.Comments)
								{
									try
									{
										RawMetadata rmd = GetRawMetadataFromIptcComment(comment);
										if (rmd == null)
										{
											continue;
										}
										result.Add(rmd);
									}
									catch (MissingParserException m)
									{
										Log.Warn(m.Message + "; " + binaryContent.ContentSource.Name);
									}
								}
								foreach (RasterTagMetadata tag in image.Tags)
								{
									try
									{
										RawMetadata rmd = GetRawMetadataFromExifTag(tag);
										if (rmd == null)
										{
											continue;
										}
										result.Add(rmd);
									}
									catch (MissingParserException mpe)
									{
										Log.Warn(mpe.Message + "; " + binaryContent.ContentSource.Name);
									}
								}

								// XMP
								if (ApplicationSettings.Instance.EnableXmpAnalysis && RasterCodecs.MetadataItemsSupported(image.OriginalFormat))
								{
									try
									{
										using (var xmpDataStream = new MemoryStream())
										{
											codecs.ExtractXMPMetadata(stream, xmpDataStream);
											var xmp = XmpDocument.FromXmpStream(xmpDataStream);
											result.AddRange(xmp.GetRawMetadataFromXmp());
										}
									}
									catch (Exception e)
									{
										Log.Warn("Failed to add XMP metadata", e);
									}
								}
								return result;
							}
							catch (Exception e)
							{
								Log.Warn("Could not read metadata", e);
								return null;
							}
						}
					}
				}
				finally
				{
					stream.Dispose();
				}
			}
		}

		private static RawMetadata GetRawMetadataFromIptcComment(RasterCommentMetadata comment)
		{
			if (comment == null)
			{
				return null;
			}
			RasterCommentMetadataParser parser = GetCommentParser(comment.Type);
			return GetRawMetadataFromParser(comment, parser);
		}

		private static RawMetadata GetRawMetadataFromExifTag(RasterTagMetadata tag)
		{
			if (tag == null)
			{
				return null;
			}
			// A missing parser is rethrown so the caller logs it per tag; any other parser failure
			// is logged here and the tag yields null.
			try
			{
				RasterTagMetadataParser parser = GetTagParser(tag.Id);
				return GetRawMetadataFromParser(tag, parser);
			}
			catch (MissingParserException)
			{
				throw;
			}
			catch (Exception e)
			{
				Log.Warn($"unable to get metadata for tag {tag}", e);
			}
			return null;
		}

		/// <summary>
		/// Null is returned when there is no parser or the parser yields no value; otherwise the
		/// name and definition type come from the parser and the metadata type is determined per
		/// item.
		/// </summary>
		private static RawMetadata GetRawMetadataFromParser<T>(T item, MetadataParserBase<T> parser)
		{
			if (parser == null)
			{
				return null;
			}
			var value = parser.GetValue(item);
			if (value == null)
			{
				return null;
			}
			var type = parser.GetMetadataType(item);
			return new RawMetadata
			{
				Name = parser.Name,
				Value = value,
				Type = type,
				DefinitionType = parser.MetadataDefinitionType
			};
		}

		private static RasterTagMetadataParser GetTagParser(int id)
		{
			// An unknown tag id throws MissingParserException instead of returning null, so the
			// null check in GetRawMetadataFromParser is never reached from here.
			if (!RasterTagMetadataParser.Dictionary.ContainsKey(id))
			{
				throw new MissingParserException($"Missing RasterTagMetadataParser for tag id {id}");
			}
			return RasterTagMetadataParser.Dictionary[id];
		}

		private static RasterCommentMetadataParser GetCommentParser(RasterCommentMetadataType type)
		{
			// Comment types are looked up the same way, and an unknown type throws
			// MissingParserException, which the caller logs and skips.
			if (RasterCommentMetadataParser.Dictionary.ContainsKey(type))
			{
				return RasterCommentMetadataParser.Dictionary[type];
			}
			else
			{
				throw new MissingParserException($"Missing RasterCommentMetadataParser for comment type {type}");
			}
		}
	}
}
