/*
 * Contract for posting a QuasaRoChangeRequest to the reader service, with no returned payload and
 * optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using Lantavan.Plus.Processor.QuasaRo.Reader.Common;

namespace Lantavan.Plus.Processor.QuasaRo.Reader.Client;

public interface IQuasaRoReaderClient
{
    Task PostChangeAsync(QuasaRoChangeRequest request, CancellationToken cancellationToken = default);
}
