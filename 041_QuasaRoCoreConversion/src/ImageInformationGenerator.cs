/*
 * Builds image media descriptions, one for an original upload and one for each converted
 * rendition. For originals, width and height come from metadata values whose definition ids are
 * held in a cache resolved in Init, so Init must run before GenerateOriginalMediaInformation. For
 * renditions, the size comes either from the default icon converter or from the original media's
 * ISizeInformation, and the converter then applies the requested format to the image. Both methods
 * reuse an Image already attached to the reference and return null for requests they do not
 * handle.
 */
using System;
using System.Drawing;
using QuasaRo.Common.Data;
using QuasaRo.Common.Html;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Util;
using Image = QuasaRo.Common.Data.Image;

namespace QuasaRo.Core.Conversion
{
	[Serializable]
	public class ImageInformationGenerator : IMediaInformationGenerator2, ICorePlugin
	{
		#region ICorePlugin Members
		public void Init(IServiceFactory serviceFactory)
		{
			// The cache comes from IVObjectFactory rather than from the passed serviceFactory, and
			// GenerateOriginalMediaInformation dereferences this field without a null check.
			_metadataDefinition = IVObjectFactory.GetInstance<IMetadataDefinitionCache>();
		}

		#endregion

		public Media GenerateOriginalMediaInformation(OriginalMediaInformationRequest request)
		{
			// Content that is not an image gets null, so no media information is produced for it
			// here.
			if (!ContentTypeUtil.IsImage(request.Reference.ContentType))
			{
				return null;
			}
			// An Image already on the reference is updated in place, which keeps its other values;
			// otherwise a fresh one is filled.
			var image = (request.Reference.Media as Image) ?? new Image();

			// Each dimension is written only when its definition exists in the cache, so a missing
			// definition leaves that dimension as it was.
			if (_metadataDefinition.Width != null)
			{
				image.Width = request.Metadata.GetMetadataValue<int>(_metadataDefinition.Width.MetadataDefinitionId, null, 0);
			}
			if (_metadataDefinition.Height != null)
			{
				image.Height = request.Metadata.GetMetadataValue<int>(_metadataDefinition.Height.MetadataDefinitionId, null, 0);
			}
			return image;
		}

		public Media GenerateConvertedMediaInformation(ConvertedMediaInformationRequest request)
		{
			var leadTools = request.Converter as LeadtoolsConverter;
			var defaultIcon = request.Converter as DefaultIconConverter;
			var dotNetJpegConverter = request.Converter as DotNetJpegConverter;
			var webPConverter = request.Converter as WebPConverter;
			var rawFormatConverter = request.Converter as RawFormatConverter;
			// Only these five converter types are handled; any other converter yields null.
			if (leadTools == null && defaultIcon == null && dotNetJpegConverter == null && webPConverter == null && rawFormatConverter == null)
			{
				return null;
			}
			var image = (request.Reference.Media as Image) ?? new Image();

			Size originalSize;
			// The icon converter's own IconOriginalSize takes precedence; for every other handled
			// converter the original media must implement ISizeInformation, or an
			// ApplicationException names its type or "<null>".
			if (defaultIcon != null)
			{
				originalSize = defaultIcon.IconOriginalSize;
			}
			else
			{
				var original = request.OriginalMedia as ISizeInformation;
				if (original == null)
				{
					throw new ApplicationException("Cannot calculate original size from information that is not a ISizeInformation. OriginalInformation:" + (request.OriginalMedia == null ? "<null>" : request.OriginalMedia.GetType().FullName));
				}
				originalSize = new Size(original.Width, original.Height);
			}
			image.ContentType = request.Reference.ContentType;
			MediaRenderer.SetDefaultRenderer(image);

			// The original size is written before ApplyFormatOnMedia runs, so any size the
			// converter sets for the format overrides these values.
			image.Width = originalSize.Width;
			image.Height = originalSize.Height;

			request.Converter.ApplyFormatOnMedia(request.Format, image);

			return image;
		}

		private IMetadataDefinitionCache _metadataDefinition;
	}
}
