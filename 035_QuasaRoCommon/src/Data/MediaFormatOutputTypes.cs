using System;
using System.ComponentModel.DataAnnotations;
using QuasaRo.Common.Properties;

namespace QuasaRo.Common.Data
{

	/// <summary>
	///     What file type to use when outputting images through QuasaRo
	/// </summary>
	[Serializable]
    public enum MediaFormatOutputTypes
	{
		/// <summary>
		/// Unknown is 9999, so the default value is WebSafe (0). The value 3 is not used.
		/// </summary>
		[Display(Name = "MediaFormatOutputTypes_Unknown", ResourceType = typeof(Resources))]
		Unknown = 9999,

		/// <summary>
		///     Use websafe images. Will use gif or jpg depending on if media is transparent or not.
		/// </summary>
		[Display(Name = "MediaFormatOutputTypes_WebSafe", ResourceType = typeof(Resources))]
		WebSafe = 0,

		/// <summary>
		///     Force use of jpeg images
		/// </summary>
		[Display(Name = "MediaFormatOutputTypes_Jpeg", ResourceType = typeof(Resources))]
		Jpeg = 1,

		/// <summary>
		///     Force the use of tiff images
		/// </summary>
		[Display(Name = "MediaFormatOutputTypes_Tiff", ResourceType = typeof(Resources))]
		Tiff = 2,

		/// <summary>
		///     Force the use of png images
		/// </summary>
		[Display(Name = "MediaFormatOutputTypes_Png", ResourceType = typeof(Resources))]
		Png = 4,

		/// <summary>
		///     Force the use of gif images
		/// </summary>
		[Display(Name = "MediaFormatOutputTypes_Gif", ResourceType = typeof(Resources))]
		Gif = 5,

		/// <summary>
		///     Use original images, no conversion.
		/// </summary>
		[Display(Name = "MediaFormatOutputTypes_Original", ResourceType = typeof(Resources))]
		Original = 6,

		/// <summary>
		///     Force the use of WebP images (lossy, unless "web safe" is used, which is lossless)
		/// </summary>
		[Display(Name = "MediaFormatOutputTypes_WebP", ResourceType = typeof(Resources))]
		WebP = 7,
		/// <summary>
		///     Force the use of WebP images or websafe (lossy, unless "web safe" is used, which is lossless)
		/// </summary>
		[Display(Name = "MediaFormatOutputTypes_WebSafeWebP", ResourceType = typeof(Resources))]
		WebSafeWebP = 8,

		/// <summary>
		///     Keep the source's file type (and extension).
		/// </summary>
		Keep = 10,
		PngOrJpeg = 11,
		Bmp = 12,
		Generic = 13,
		Ai = 14,
		Heif = 15,
		Pdf = 16,
		WebPAnimated = 17,
		ThumbnailImage = 18,
		UserDefined = 19,
		Image = 20,
		Zip = 21,
		DocPdf = 22,
		Mp4 = 23,
		AutoNonAlpha = 24,
		TempPng = 25,
		DropQuality = 26,
		DropQualityCmyk = 27,
	}
}
