/*
 * Adds an SSL certificate to the site reference and common wizard members.
 */
using System.Security.Cryptography.X509Certificates;

namespace QuasaRo.Installation.Common.Interface
{
    public interface IIdpWizard : IEPiSiteRef, ICommonWizard
    {
        X509Certificate EPiSslCertificate { get; }
    }
}
