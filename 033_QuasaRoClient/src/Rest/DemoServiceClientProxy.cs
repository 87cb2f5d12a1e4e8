using System.Net.Http;
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Common.Services;

namespace QuasaRo.Client.Rest
{
    /// <summary>
    /// Each member hands the inherited Post a fixed lowercase name and null, since neither
    /// operation takes input.
    /// </summary>
    internal class DemoServiceClientProxy : ServiceClientProxyBase, IDemoService
    {
        public DemoServiceClientProxy(QuasaRoClientOptions options, IvOAuthTokenUtil authUtil) : base(options, authUtil)
        {
        }

        public void SetupDemoContent()
        {
            Post("setupdemocontent", null);
        }

        public void ClearCache()
        {
            Post("clearcache", null);
        }
    }
}
