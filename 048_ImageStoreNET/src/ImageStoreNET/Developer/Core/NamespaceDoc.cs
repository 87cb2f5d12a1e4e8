using System.Web.UI;

namespace ImageStoreNET.Developer.Core
{
    /// <summary>
    /// API for the QuasaRo template provider for EPiServer.
    /// </summary>
    class NamespaceDoc
    {
    }
}
