using System;
using System.Management.Automation;
using EPiServer.Install.WebServer;
using Microsoft.Web.Administration;

namespace QuasaRo.Installation.Common.Interface
{
    /// <summary>
    /// Facts read from the chosen EPiServer site, filled in once a site is picked.
    /// </summary>
    public interface IEPiSiteRef
    {
        WebApplication CurrentEpiSite { get; }

        Version CurrentEPiServerVersion { get; }
        /// <summary>
        /// Account the site's application pool runs under, needed to grant it access.
        /// </summary>
        string AppPoolUserIdentity { get; }

        /// <summary>
        /// The path to the folder for the VPP files
        /// </summary>
        string VppPath { get; }
        /// <summary>
        /// The physical path to the 'ProtectedAddons' folder
        /// </summary>
        string ProtectedModulesPhysicalPath { get; }

    }
}
