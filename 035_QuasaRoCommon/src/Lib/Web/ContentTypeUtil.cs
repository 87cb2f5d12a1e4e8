/*
 * Maps media output formats to MIME content types, and classifies or splits content-type strings.
 * CalculateContentType gives a fixed type for most formats, passes the original type through for
 * Original, and asks IsWebSafe whether to keep it for WebSafe. The string helpers treat null or
 * empty input as no match and return false or null instead of throwing.
 */
using System;

using QuasaRo.Common.Data;

namespace QuasaRo.Common.Lib.Web
{
	public static class ContentTypeUtil
	{
		public const string MediaUnknown = "media/unknown";
		public const string ImagePng = "image/png";
		public const string ImageJpeg = "image/jpeg";
		public const string ImageGif = "image/gif";
		public const string ImageJpg = "image/jpg";
		public const string ImageSvg = "image/svg+xml";
		public const string ImageWebP = "image/webp";
		public const string ImageBmp = "image/bmp";
		public const string ApplicationOctetStream = "application/octet-stream";
		public const string ImageTiff = "image/tiff";
		public const string ImageEps = "image/eps";
		public const string ApplicationZip = "application/zip";
		public const string ApplicationPdf = "application/pdf";
		public const string VideoMp4 = "video/mp4";
		public const string ApplicationPostscript = "application/postscript";
		public const string TextPlain = "text/plain";
		public const string ApplicationJson = "application/json";
		public const string ApplicationXMpegUrl = "application/x-mpegURL";
		public const string TextVtt = "text/vtt";


		/// <summary>
		/// Returns null when Original is chosen and originalContentType is null. Enum values not
		/// listed fall to application/octet-stream.
		/// </summary>
		public static string CalculateContentType(MediaFormatOutputTypes mediaFormatOutputType, string originalContentType)
		{
			switch (mediaFormatOutputType) {
				case MediaFormatOutputTypes.Gif: {
						return ImageGif;
					}

				case MediaFormatOutputTypes.Jpeg: {
						return ImageJpeg;
					}

				case MediaFormatOutputTypes.Original: {
						return originalContentType;
					}

				case MediaFormatOutputTypes.Png: {
						return ImagePng;
					}

				case MediaFormatOutputTypes.Tiff: {
						return ImageTiff;
					}

				// Keeps the original only if IsWebSafe accepts it; otherwise it falls back to PNG,
				// e.g. image/tiff becomes image/png.
				case MediaFormatOutputTypes.WebSafe: {
						if (IsWebSafe(originalContentType)) {
							return originalContentType;
						}
						return ImagePng;
					}

				case MediaFormatOutputTypes.WebP:
				case MediaFormatOutputTypes.WebSafeWebP: {
						return ImageWebP;
					}

				default: {
						return ApplicationOctetStream;
					}
			}
		}


		/// <summary>
		/// Whole-string comparisons ignore case under the current culture, so IMAGE/PNG is
		/// accepted. Any trailing parameters, as in "image/png; q=1", make every comparison fail.
		/// </summary>
		public static bool IsWebSafe(string contentType)
		{
			if (string.IsNullOrEmpty(contentType))
				return false;

			if (contentType.Equals(ImageGif, StringComparison.CurrentCultureIgnoreCase))
				return true;

			if (contentType.Equals(ImagePng, StringComparison.CurrentCultureIgnoreCase))
				return true;

			if (contentType.Equals(ImageJpeg, StringComparison.CurrentCultureIgnoreCase))
				return true;

			if (contentType.Equals(ImageJpg, StringComparison.CurrentCultureIgnoreCase))
				return true;

			if (contentType.Equals(ImageWebP, StringComparison.CurrentCultureIgnoreCase))
				return true;

			return false;
		}


		/// <summary>
		/// Only the prefix is checked, so any subtype such as image/x-anything counts.
		/// </summary>
		public static bool IsImage(string contentType)
		{
			if (string.IsNullOrEmpty(contentType))
				return false;

			return contentType.StartsWith("image/", StringComparison.CurrentCultureIgnoreCase);
		}


		public static bool IsVideo(string contentType)
		{
			if (string.IsNullOrEmpty(contentType))
				return false;

			return contentType.StartsWith("video/", StringComparison.CurrentCultureIgnoreCase);
		}


		/// <summary>
		/// Splits at the first slash: image/svg+xml gives svg+xml. A string with no slash, or
		/// nothing after the slash, gives null.
		/// </summary>
		public static string GetSubType(string contentType)
		{
			if (string.IsNullOrEmpty(contentType))
				return null;

			// Return substring after '/'
			int slashIndex = contentType.IndexOf('/');
			if (slashIndex < 0)
				return null;

			string substring = contentType.Substring(slashIndex + 1);
			return !string.IsNullOrEmpty(substring) ? substring : null;
		}


		/// <summary>
		/// Returns the text before the first slash, e.g. image/png gives image. A string without a
		/// slash is returned whole, so text gives text.
		/// </summary>
		public static string GetType(string contentType)
		{
			if (string.IsNullOrEmpty(contentType))
				return null;

			// Return substring before '/'
			int slashIndex = contentType.IndexOf('/');
			if (slashIndex < 0)
				return contentType;

			return contentType.Substring(0, slashIndex);
		}


	}
}
