namespace QuasaRo.Common.Data
{
	/// <summary>
	///     Interface for a MediaFormat
	/// </summary>
	public interface IMediaFormat : IItem<int>
	{
		/// <summary>
		///     The Name.
		/// </summary>
		string Name { get; set; }
	}
}
