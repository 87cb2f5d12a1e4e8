/*
 * Abstract base that leaves the connection and Import entirely to subclasses of
 * IQuasaRoImporter<T>.
 */
using QuasaRo.ContentTransfer.Common.Storage;

namespace QuasaRo.ContentTransfer.Common
{
	public abstract class QuasaRoImporterBase<T> : IQuasaRoImporter<T>
	{
		public abstract T connection { get; set; }

		public abstract void Import(IMediaDataStorage dataStorage, IMediaStorage mediaStorage);
	}
}
