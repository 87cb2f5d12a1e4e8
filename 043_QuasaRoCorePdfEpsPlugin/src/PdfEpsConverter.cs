/*
 * Decides whether PDF, EPS or PostScript media can be turned into an image format, and does the
 * conversion through an external converter client. The intermediate image is then handed to the
 * shared image or WebP converters for final formatting. PdfEpsConverter accepts a job only if the
 * client is enabled, the content type and name are supported, the target is a suitable thumbnail
 * format, stored width and height metadata exist, and a configuration switch does not disable it.
 * PdfEpsMediaInformationGenerator reads that width and height metadata and builds the Image
 * description of a converted result. The converter creates the generator lazily, and the
 * converter's ServiceFactory must be set before first use.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Html;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.Conversion;
using QuasaRo.Core.Util;
using Size = System.Drawing.Size;
using IMediaService = QuasaRo.Core.Common.Services.IMediaService;
using IMediaContentService = QuasaRo.Core.Common.Services.IMediaContentService;
using ContentTypeUtil = QuasaRo.Core.Conversion.ContentTypeUtil;

namespace QuasaRo.Core.PdfEpsPlugin
{
	public class PdfEpsConverter : MediaConverterBase
	{
		/// <summary>
		/// Compared case-insensitively with the content type; application/postscript is not listed
		/// and passes only through the .eps/.ai name check.
		/// </summary>
		private static readonly string[] SupportedContentTypes = new[]
			{
				"application/pdf",
				"image/eps"
			};

		private static readonly ILog Log = LogManager.GetLogger(typeof (PdfEpsConverter));

		public IExternalConverterClient PdfEpsExternalConverterClient { get; set; }
		/// <summary>
		/// Lazy so the generator is built on first access, when ServiceFactory can be set; the
		/// setter replaces it with an instance that is already built.
		/// </summary>
		private Lazy<PdfEpsMediaInformationGenerator> _mediaInformationGenerator;

		public PdfEpsMediaInformationGenerator MediaInformationGenerator
		{
			get { return _mediaInformationGenerator.Value; }
			set { _mediaInformationGenerator = new Lazy<PdfEpsMediaInformationGenerator>(() => value); }
		}

		public PdfEpsConverter()
		{
			PdfEpsExternalConverterClient = GhostScriptWrapper.Instance;
			// The null check runs on first access, not at construction, so the exception surfaces
			// from whichever call first reads MediaInformationGenerator, such as CanConvert.
			_mediaInformationGenerator = new Lazy<PdfEpsMediaInformationGenerator>(() =>
				{
					if (ServiceFactory == null)
						throw new QuasaRoCoreException("You have to call Init on the PdfEpsConverter before requesting the MediaInformationGenerator");
					var generator = new PdfEpsMediaInformationGenerator();
					generator.Init(ServiceFactory);
					return generator;
				});
		}

		/// <summary>
		/// Cheap checks run first, so the metadata query runs only after the client, content and
		/// format checks pass. Media without positive width and height metadata is refused here
		/// because GenerateConvertedMediaInformation would throw for it.
		/// </summary>
		public override bool CanConvert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat)
		{
			if (!PdfEpsExternalConverterClient.Enabled)
				return false;

			if (!CanReadContent(sourceReference))
				return false;

			if (!CanConvertToFormat(targetFormat))
				return false;

			var size = MediaInformationGenerator.GetImageSizeFromMetadata(sourceReference.VersionId);

			if (size == Size.Empty)
			{
				Log.Debug($"No size information found for media version with ID {sourceReference.VersionId}, PdfEpsConverter will not be used for this media.");
				return false;
			}

			var disabled = false;
			// A missing or unparseable setting leaves disabled false, so conversion stays on
			// unless the value parses as true ("True" or "true").
			Boolean.TryParse(CoreConfigurationSection.Instance.AppSettings["DisableEpsPdfConversion"], out disabled);
			return !disabled;
		}

		/// <summary>
		/// A postscript reference named "logo.ai" is accepted, but one named "doc.ps" falls through
		/// to the list check and is rejected.
		/// </summary>
		internal static bool CanReadContent(DbMediaContentReference reference)
		{
			if (reference == null)
				return false;

			if (string.Equals(reference.ContentType, "application/postscript"))
			{
				if (reference.Name.EndsWith(".eps", StringComparison.InvariantCultureIgnoreCase) ||
					reference.Name.EndsWith(".ai", StringComparison.InvariantCultureIgnoreCase))
					return true;
			}

			return CanReadContent(reference.Name, reference.ContentType);
		}

		private static bool CanReadContent(string name, string contentType)
		{
			if (string.Equals(contentType, "application/postscript"))
			{
				if (name.EndsWith(".eps", StringComparison.InvariantCultureIgnoreCase) ||
					name.EndsWith(".ai", StringComparison.InvariantCultureIgnoreCase))
					return true;
			}

			// Uses a culture-sensitive, case-insensitive match, so "Application/PDF" is accepted.
			return SupportedContentTypes.Any(s => string.Equals(s, contentType, StringComparison.CurrentCultureIgnoreCase));
		}

		internal static bool CanReadContent(MediaContent content)
		{
			if (content == null)
				return false;

			return CanReadContent(content.Name, content.ContentType);
		}

		/// <summary>
		/// Jpeg, Png and TempPng are rendered directly by the client; any other thumbnail output
		/// type is accepted only if ImageConverter can handle the format.
		/// </summary>
		private bool CanConvertToFormat(MediaFormatBase format)
		{
			var imageFormat = format as ThumbnailFormat;

			if (imageFormat == null)
				return false;

			switch (imageFormat.CalculateOutputType())
			{
				case MediaFormatOutputTypes.Jpeg:
				case MediaFormatOutputTypes.Png:
				case MediaFormatOutputTypes.TempPng:
					return true;
			}

			return ImageConverter.CanConvert(imageFormat);
		}

		public override string CalculateContentType(DbMediaContentReference originalContentReference, MediaFormatBase format)
		{
			// Non-thumbnail formats throw here, consistent with CanConvertToFormat refusing them.
			if (format is ThumbnailFormat)
			{
				return ContentTypeUtil.CalculateContentType(format.CalculateOutputType(), "image/jpeg");
			}

			throw new NotSupportedException("Cannot convert to anything other than image data");
		}

		/// <summary>
		/// A disabled client throws, but a non-thumbnail format, unreadable content or any failure
		/// inside the try is logged and returns null.
		/// </summary>
		public override MediaContent Convert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat, AreaOfInterest areaOfInterest, ExportMetadataInfo exportMetadataInfo)
		{
			if (!PdfEpsExternalConverterClient.Enabled)
				throw new QuasaRoCoreException("Cannot complete conversion. The PdfEpsExternalConverterClient is no longer enabled");

			var imageFormat = targetFormat as ThumbnailFormat;
			if (imageFormat == null)
			{
				Log.Debug("Only ThumbnailFormats are supported, not " + targetFormat.GetType().FullName);
				return null;
			}

			var service = ServiceFactory.GetService<IMediaContentService>();
			using (var content = service.GetMediaContent(sourceReference, MediaContentRequestParameters.LocalStream) as BinaryHttpMediaContent)
			{
				if (content == null)
				{
					Log.Debug("Content is null, perhaps content is not readable");
					return null;
				}

				// The source is copied to a temporary file because the external client works on
				// file paths rather than streams.
				var tempFile = ContentUtil.GetTempFileNameMatchingContent(sourceReference.Name, sourceReference.ContentType, service);
				FileInfo output = null;
				try
				{
					using (var fileStream = File.OpenWrite(tempFile.FullName))
						content.ContentSource.WriteToStream(fileStream);

					var outputType = imageFormat.CalculateOutputType();

					switch (outputType)
					{
						// The client cannot produce WebP, so it renders a TempPng that
						// WebPConverter then turns into the final format.
						case MediaFormatOutputTypes.WebP:
						case MediaFormatOutputTypes.WebSafeWebP:
							//need to create a TempPng and then convert to the final format
							var tempPngFile = PdfEpsExternalConverterClient.ConvertToImage(tempFile.FullName, MediaFormatOutputTypes.TempPng);
							output = new FileInfo(tempPngFile);
							if (!output.Exists)
								throw new QuasaRoCoreException("TempPng conversion didn't produce an output file");
							// The name only needs the right extension for the next converter;
							// "brochure.pdf" becomes "brochure.png".
							var tempPngMediaName = Path.ChangeExtension(sourceReference.Name, ".png");
							var singleConversion = new BinaryHttpMediaContent {Name = tempPngMediaName, ContentType = "image/png", ContentSource = new FileStreamMediaContentSource(tempPngFile, 0, 0)};
							return WebPConverter.ConvertContent(singleConversion, imageFormat, areaOfInterest, exportMetadataInfo);

						case MediaFormatOutputTypes.UserDefined:
							// Thrown inside the try, so the catch logs it and the method returns
							// null.
							throw imageFormat.CreateNotSupportedOutputTypeException();
						default:
							output = new FileInfo(PdfEpsExternalConverterClient.ConvertToImage(tempFile.FullName, outputType));
							if (!output.Exists)
								throw new QuasaRoCoreException("Conversion didn't produce an output file");
							// The extension comes from the file the client actually wrote;
							// "report.eps" rendered to "x.jpg" gives "report.jpg".
							var extension = Path.GetExtension(output.FullName);
							var tempMediaName = Path.ChangeExtension(sourceReference.Name, extension);
							var singleStep = new BinaryHttpMediaContent
							{
								ContentSource = new FileStreamMediaContentSource(output, 0, 0)
							};
							singleStep.Name = tempMediaName;
							// The last argument is true only for Gif output.
							return ImageConverter.ConvertContent(singleStep, imageFormat, areaOfInterest, outputType == MediaFormatOutputTypes.Gif);
					}

				}
				catch (Exception e)
				{
					Log.Error(e);
					return null;
				}
				finally
				{
					// Runs after the return value is computed, removing both the copied source and
					// the intermediate image. Refresh is needed because a FileInfo caches its
					// existence state from an earlier moment.
					if (tempFile != null)
					{
						tempFile.Refresh();
						if (tempFile.Exists)
							tempFile.Delete();
					}
					if (output != null)
					{
						output.Refresh();
						if (output.Exists)
							output.Delete();
					}
				}
			}
		}
		/// <summary>
		/// Format effects on media descriptions are the same as for ordinary images.
		/// </summary>
		public override void ApplyFormatOnMedia(IMediaFormat format, Media media)
		{
			ImageConverter.ApplyFormatOnMedia(format, media);
		}
	}
	
	public class PdfEpsMediaInformationGenerator : IMediaInformationGenerator2, ICorePlugin
	{
		private IServiceFactory _serviceFactory;
		private IMediaService _mediaService;

		public IMetadataDefinitionCache MetadataDefinition { get; private set; }

		public void Init(IServiceFactory serviceFactory)
		{
			_serviceFactory = serviceFactory;
			_mediaService = _serviceFactory.GetService<IMediaService>();
			MetadataDefinition = IVObjectFactory.GetInstance<IMetadataDefinitionCache>();
		}
		/// <summary>
		/// Gives no information for originals.
		/// </summary>
		public Media GenerateOriginalMediaInformation(OriginalMediaInformationRequest request)
		{
			return null;
		}

		public Media GenerateConvertedMediaInformation(ConvertedMediaInformationRequest request)
		{
			// Returns null for requests not made through this converter, leaving them to other
			// generators.
			if (request.Reference == null)
				return null;
			if (!(request.Converter is PdfEpsConverter))
				return null;

			// Unlike CanConvert, failures here throw instead of returning a neutral value.
			if (!(request.Format is ThumbnailFormat))
				throw new QuasaRoCoreException(
					$"Not supporting anything else than image conversions for media version {request.Reference.VersionId} and format {request.Format.Id}");

			var size = GetImageSizeFromMetadata(request.Reference.VersionId);

			if (size == Size.Empty)
				throw new QuasaRoCoreException($"Cannot calculate width and height since this metadata is not populated for media version {request.Reference.VersionId}");

			// Reuses an Image already attached to the reference, or else a new one. Width and
			// height come from metadata before ApplyFormatOnMedia adjusts them for the format.
			var output = request.Reference.Media as Image ?? new Image();
			output.ContentType = request.Reference.ContentType;
			MediaRenderer.SetDefaultRenderer(output);
			output.Width = size.Width;
			output.Height = size.Height;
			request.Converter.ApplyFormatOnMedia(request.Format, output);
			return output;
		}

		/// <summary>
		/// Returns Size.Empty when the version isn't found, or when either entry is missing, not a
		/// MetadataInteger, null or not positive. For example, width 0 and height 800 gives
		/// Size.Empty.
		/// </summary>
		protected internal virtual Size GetImageSizeFromMetadata(int versionId)
		{
			var imageHeightDefinitionId = MetadataDefinition.Height.MetadataDefinitionId;
			var imageWidthDefinitionId = MetadataDefinition.Width.MetadataDefinitionId;

			// A single query for the version that populates only the height and width metadata
			// definitions.
			var sizeQuery = new MediaItemQuery
			{
				Filter = { VersionId = new[] {versionId}},
				Populate =
				{
					Metadata = {new MetadataQuery {Filter = {MetadataDefinitionId = imageHeightDefinitionId}}, new MetadataQuery {Filter = {MetadataDefinitionId = imageWidthDefinitionId}}}
				}
			};

			var mediaItem = _mediaService.Find(sizeQuery).FirstOrDefault();

			if (mediaItem == null)
				return Size.Empty;

			var heightMetadata = mediaItem.Metadata?.FirstOrDefault(x => x.MetadataDefinitionId == imageHeightDefinitionId) as MetadataInteger;
			var widthMetadata = mediaItem.Metadata?.FirstOrDefault(x => x.MetadataDefinitionId == imageWidthDefinitionId) as MetadataInteger;

			if (null == heightMetadata || null == widthMetadata)
				return Size.Empty;

			if (widthMetadata.IntegerValue == null || heightMetadata.IntegerValue == null)
				return Size.Empty;

			if (widthMetadata.IntegerValue <= 0 ||  heightMetadata.IntegerValue <= 0)
				return Size.Empty;

			return new Size(widthMetadata.IntegerValue.Value, heightMetadata.IntegerValue.Value);
		}
	}
}
