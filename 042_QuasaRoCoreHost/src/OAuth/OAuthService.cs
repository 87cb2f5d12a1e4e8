/*
 * Single-instance WCF service whose RequestAccessToken ignores its input and always returns
 * "dummy".
 */
using System.ServiceModel;

namespace QuasaRo.Core.Host.OAuth
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class OAuthService : IOAuthService
    {
        public string RequestAccessToken(string parameters)
        {
            return "dummy";
        }
    }
}
