using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using ImageStoreNET.Classes.Data;
using EPiServer.Web;
using ImageStoreNET.Developer.Providers;
using EPiServer.DataAbstraction;
using System.Web.Services.Protocols;
using System.ComponentModel;
using System.Web.Services;

namespace ImageStoreNET.Admin
{
    public class TestRemoteSites : System.Web.UI.Page
    {
        protected HtmlForm form1;
        protected Label OutuptLabel;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Each configured remote site is tested in turn and its result appended as one HTML
            // line.
            RemoteSitesConfigurationElementCollection remoteSites = DataFactory.Instance.RemoteSites;
            OutuptLabel.Text = "";
            if (remoteSites.Count > 0)
            {
                foreach (RemoteSitesConfigurationElement remoteSite in remoteSites)
                {
                    RemoteSite site = new RemoteSite();
                    site.Url = remoteSite.Url;
                    site.Name = remoteSite.Name;
                    site.UserName = remoteSite.UserName;
                    site.Password = remoteSite.Password;
                    // Marked trusted so the test client uses the stored credentials for the call.
                    site.IsTrusted = true;
                    OutuptLabel.Text += remoteSite.Url + ": ";

                    try
                    {
                        TestClient client = new TestClient(site, "/ImageStoreNET/WS/AuthenticationService/AuthenticationService.asmx");
                        // The reply text is HTML-encoded before it is written into the label.
                        OutuptLabel.Text += "<span style=\"color:green;\">" + Server.HtmlEncode(client.Test()) + "</span><br />";
                    }
                    catch (Exception ex)
                    {
                        // A failure for one site is shown in red and the loop continues with the
                        // next site.
                        OutuptLabel.Text += "<span style=\"color:red;\">" + Server.HtmlEncode(ex.Message) + "</span><br />";
                    }
                    OutuptLabel.Text = OutuptLabel.Text ?? "";
                }

            }
            else
            {
                // Replaces any partial output when the collection is empty.
                OutuptLabel.Text = "No remote sites specified";
            }


        }
    }

    /// <summary>
    /// Binding name and namespace must match what the remote service expects or SOAP dispatch
    /// fails.
    /// </summary>
    [WebServiceBinding(Namespace = "http://schemas.episerver.com/WebServices/v4/", Name = "CacheServiceSoap")]
    [DesignerCategory("code")]
    public class TestClient : SoapHttpClientProtocol
    {

        /// <summary>
        /// With a null site neither Url nor Credentials are set, so Test would fail on invoke.
        /// </summary>
        public TestClient(RemoteSite site, string ServicePath)
        {

            if (site != null)
            {
                //set values from the site. Attention: URL is the base URL that identifies the web side. 
                //The URL of the WSDL for the web service(s) must be calculated.
                //Here it is saved and used for both WSDL and service end point
                this.Url = site.Url + ServicePath;
                //we never use it if not trusted, but just in case
                this.PreAuthenticate = true;
                // The RemoteSite object itself supplies the network credentials.
                this.Credentials = site;
            }
        }


        [SoapDocumentMethod("http://schemas.episerver.com/WebServices/v4/Test")]
        public string Test()
        {
            //this comes from the generated code.
            //you will need to rebind and call generated web methods
            //you will need also to add methods from other web services (currently no support for inheritance of generated classes)
            //the best flexibility is achieved by rebinding to entirely new classes containing copy/paste of generated code
            //that way - you get a binding that has one purpose only
            object[] results = this.Invoke("Test", new object[0]);
            // Returns null when the first result is not a string.
            return results[0] as string;
        }

    }
}
