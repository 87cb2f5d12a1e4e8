/*
 * Exposes the media analyser service contract on the client. Its constructor only hands the
 * options and token utility to the base class, and it declares no operations of its own.
 */
using System.Net.Http;
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Client.Exceptions;
using QuasaRo.Common;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Services;

namespace QuasaRo.Client.Rest
{
    internal class MediaAnalyserServiceClientProxy : ServiceClientProxyBase, IMediaAnalyserService
    {
        public MediaAnalyserServiceClientProxy(QuasaRoClientOptions options, IAuthTokenUtil authUtil) : base(options, authUtil)
        {

        }


    }
}
