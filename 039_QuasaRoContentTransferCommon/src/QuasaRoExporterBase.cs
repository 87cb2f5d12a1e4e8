/*
 * Abstract base that leaves the connection and Export entirely to subclasses of
 * IQuasaRoExporter<T>.
 */
using QuasaRo.ContentTransfer.Common.Storage;

namespace QuasaRo.ContentTransfer.Common
{
	public abstract class QuasaRoExporterBase<T> : IQuasaRoExporter<T>
	{		
		public abstract T connection { get; set; }

		public abstract void Export(IMediaDataStorage dataStorage, IMediaStorage storage);
	}
}
