namespace QuasaRo.ContentTransfer.Common.Storage
{
	/// <summary>
	/// Common base of the media and media data storages.
	/// </summary>
	public interface IBasicStorage
	{
	}
}
