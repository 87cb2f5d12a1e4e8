using System;

namespace QuasaRo.EPiServer.Common.Helpers
{
    /// <summary>
    /// Settings for EPiServer integration
    /// </summary>
    public interface IEPiServerSettings
    {
        /// <summary>
        /// Gets SiteUrl absolute url. Not DynamicContent or VirtualFilePath 
        /// e.g. PhysicalFile property of Url.
        /// </summary>
        Uri SiteUrl { get; }
    }
}
