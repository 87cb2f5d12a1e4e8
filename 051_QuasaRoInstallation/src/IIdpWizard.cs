/*
 * Declares what an IdP installation wizard exposes to installation steps: the chosen EPiServer
 * site and its version, the app pool identity, the SSL certificate, the SDK user and the XML merge
 * values.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace QuasaRo.Installation
{
    public interface IIdpWizard
    {
        EPiServer.Install.WebServer.WebApplication CurrentEpiSite { get; }
        Version CurrentEPiServerVersion { get; }
        string AppPoolUserIdentity { get; }
        X509Certificate EPiSslCertificate { get; }
        string SdkUser { get; set; }
        Dictionary<string, string> XmlMergeDictionary { get; set; }
    }
}
