namespace QuasaRo.Common.Data
{
	/// <summary>
	/// When no media format is specified, the Format values equal the actual values.
	/// </summary>
	public interface ISizeInformation
	{
		/// <summary>
		///     Actual width
		/// </summary>
		int Width { get; set; }

		/// <summary>
		///     Actual height
		/// </summary>
		int Height { get; set; }

		/// <summary>
		///     Actual aspect ratio
		/// </summary>
		double AspectRatio { get; set; }

		/// <summary>
		///     Actual width, or if mediaformat is specified: The width without aspect ratio applied
		/// </summary>
		int FormatWidth { get; set; }

		/// <summary>
		///     Actual height, or if mediaformat is specified: The heigh without aspect ratio applied
		/// </summary>
		int FormatHeight { get; set; }

		/// <summary>
		///     If mediaformat is specified: The aspect ratio of the format or if no aspect ratio is specified: The actual ratio
		/// </summary>
		double FormatAspectRatio { get; set; }
	}
}
