/*
 * Runs an installation wizard with one config page. It also fetches the TLS certificate that the
 * Core server presents, by requesting a test image under the base URI entered on that page.
 */
using System;
using System.Windows.Forms;
using EPiServer.Install.UI;
using QuasaRo.Installation.RegisterCoreInIdp;
using QuasaRo.Installation.Common;
using System.Security.Cryptography.X509Certificates;
using System.Net;

namespace QuasaRo.Installation.RegisterCoreInIdp
{
    public class Wizard : EPiServer.Install.UI.WizardBase
    {
        public ConfigPage ConfigPage { get; private set; }

        public Wizard(bool singleSiteInstall = false, string siteName = null)
        {
            ConfigPage = new ConfigPage(this);
            base.TypeOfWizard = WizardBase.WizardType.Installation;
            base.ShowSummaryPage = false;
            base.Height = 600;
            base.Title = Resources.RegisterQuasaRoCoreInIdpTitle;
            
            // A single-site install must name its site; this check runs after the page and wizard
            // settings are already set.
            if (singleSiteInstall && String.IsNullOrEmpty(siteName))
            {
                throw new ArgumentNullException("siteName", Resources.SiteNameNullError);
            }
        }

        protected override void PreShow()
        {
            base.Pages.Add(ConfigPage);
        }

        protected override void PostShow()
        {
        }

        public X509Certificate2 GetCoreCertificate()
        {
            var webRoot = ConfigPage.CoreBaseUri;
            
            var testImageUrl = webRoot.AbsolutePath.TrimEnd('/') + "/MediaStreamService/Media/TestImage/image.jpg";

            var testImageEndpoint = new Uri(webRoot, testImageUrl);

            var request = (HttpWebRequest)WebRequest.Create(testImageEndpoint);

            // The request has to complete before the connection's certificate is known; an error
            // status or a failed connection throws a WebException here.
            var response = (HttpWebResponse)request.GetResponse();

            response.Close();

            X509Certificate sslCert = request.ServicePoint.Certificate;

            // ServicePoint.Certificate holds the certificate the server sent. It is null over
            // plain HTTP, and the result is then null too.
            return sslCert != null ? new X509Certificate2(sslCert) : null;
        }
    }


}
