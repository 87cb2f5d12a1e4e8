/*
 * Passes the base helper a certificate validation callback that returns true for every
 * certificate, chain and error set.
 */
using QuasaRo.Common.Security;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace QuasaRo.Import.Core.Models
{
    public class AllowAllSslCertificatesManager : ServicePointManagerHelper
    {
        public AllowAllSslCertificatesManager() : base((obj, certificate, chain, errors) => true)
        {

        }
    }
}
