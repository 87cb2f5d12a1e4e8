using System.Net.Http;
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Common.Services;

namespace QuasaRo.Client.Rest
{
    /// <summary>
    /// Each member hands the inherited Call a fixed lowercase name and null, since neither
    /// operation takes input.
    /// </summary>
    internal class DemoServiceClientProxy : ServiceClientProxyBase, IDemoService
    {
        public DemoServiceClientProxy(ClientConfigurationSection configuration, IvOAuthTokenUtil authUtil) : base(configuration, authUtil)
        {
        }

        public void SetupDemoContent()
        {
            Call("setupdemocontent", null);
        }

        public void ClearCache()
        {
            Call("clearcache", null);
        }
    }
}
