/*
 * Storage contract that adds storing one IMediaData at a given location.
 */
namespace QuasaRo.ContentTransfer.Common.Storage
{
	public interface IMediaDataStorage : IBasicStorage
	{
	    void Store(IMediaData media, string location);
	}
}
