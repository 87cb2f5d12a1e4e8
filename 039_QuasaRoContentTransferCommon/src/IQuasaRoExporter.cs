/*
 * Contract for an exporter that holds a connection of type T and works with data and media
 * storage.
 */
using QuasaRo.ContentTransfer.Common.Storage;

namespace QuasaRo.ContentTransfer.Common
{
	public interface IQuasaRoExporter<T>
	{		
		T connection { get; set; }
		
		void Export(IMediaDataStorage dataStorage, IMediaStorage mediaStorage);
	}
}
