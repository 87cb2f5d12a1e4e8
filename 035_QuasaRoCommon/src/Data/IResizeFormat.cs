namespace QuasaRo.Common.Data
{
	/// <summary>
	///     Interface for Resize commands
	/// </summary>
	public interface IResizeFormat
	{
		/// <summary>
		///     Mantain aspect ratio when resizing the Width and/or Height.
		/// </summary>
        bool KeepAspectRatio { get; set; }

		/// <summary>
		///     A specific Width for the resize command.
		/// </summary>
		int? Width { get; set; }

		/// <summary>
		///     A specific Height for the resize command.
		/// </summary>
		int? Height { get; set; }

		/// <summary>
		///     A specific aspect ratio to use.
		/// </summary>
		double AspectRatio { get; set; }
	}
}
