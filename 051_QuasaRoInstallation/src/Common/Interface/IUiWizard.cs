/*
 * Adds machine-key strings, app pool helpers (identity name, create, remove) and a web.config
 * merge call to the service, site and common wizard members.
 */
using EPiServer.Install.UI;

namespace QuasaRo.Installation.Common.Interface
{
    public interface IUiWizard : ICoreRef, IEPiSiteRef, ICommonWizard
    {
        string DecryptionKey { get; set; }
        string ValidationKey { get; set; }
        string GetAppPoolIdentityAsIdentity(string appPoolName);
        bool CreateAppPool(string appPoolName);
        string RemoveAppPool(string appPoolName);
        string UpdateWebConfigConfigurationWithRemoveModules(string xmlMergeDocument);
    }
}
