/*
 * Sends a change request as a JSON POST to api/quasaro/change. The base class handles the token,
 * the single retry on 401 and turning error responses into exceptions.
 */
using System.Threading;
using System.Threading.Tasks;
using Lantavan.Plus.Processor.QuasaRo.Reader.Common;
using RestSharp;

namespace Lantavan.Plus.Processor.QuasaRo.Reader.Client;

public class QuasaRoReaderClient : QuasaRoReaderClientBase, IQuasaRoReaderClient
{
    public QuasaRoReaderClient(Microsoft.Extensions.Options.IOptions<QuasaRoReaderClientOptions> clientOptions) : base(clientOptions)
    {
    }

    public async Task PostChangeAsync(QuasaRoChangeRequest request,
        CancellationToken cancellationToken = default)
    {
        var restRequest = new RestSharp.RestRequest("api/quasaro/change", RestSharp.Method.Post);
        restRequest.AddJsonBody(request);

        await CallApiAsync(restRequest, cancellationToken);
    }
}
