/*
 * Contract for an importer that holds a connection of type T and works with data and media
 * storage.
 */
using QuasaRo.ContentTransfer.Common.Storage;

namespace QuasaRo.ContentTransfer.Common
{
	public interface IQuasaRoImporter<T>
	{		
		T connection { get; set; }
		
		void Import(IMediaDataStorage dataStorage, IMediaStorage mediaStorage);
	}
}
