namespace QuasaRo.ContentTransfer.Common.Storage
{
	/// <summary>
	/// A media data record, stored through an IMediaDataStorage.
	/// </summary>
	public interface IMediaData
	{
	}
}
