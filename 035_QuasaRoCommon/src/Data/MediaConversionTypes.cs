using System;
using System.ComponentModel.DataAnnotations;
using QuasaRo.Common.Properties;

namespace QuasaRo.Common.Data
{
	/// <summary>
	///     What conversion/transformation a <see cref="IMediaFormat" /> represents.
	/// </summary>
	[Serializable]
    public enum MediaConversionTypes
	{
		/// <summary>
		///     Original media
		/// </summary>
		[Display(Name = "MediaConversionTypes_Original", ResourceType = typeof(Resources))]
		Original = 0,

		/// <summary>
		///     Media converted to a known image format
		/// </summary>
		[Display(Name = "MediaConversionTypes_Image", ResourceType = typeof(Resources))]
		Image = 1,

		/// <summary>
		///     Media converted to some unknown generic format
		/// </summary>
		[Display(Name = "MediaConversionTypes_Generic", ResourceType = typeof(Resources))]
		Generic = 2
	}
}
