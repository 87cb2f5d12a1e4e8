using System;
using System.Configuration;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;

using QuasaRo.Client;
using QuasaRo.Common.Services;

using QuasaRo.Client.Configuration;

namespace QuasaRo.ContentTransfer.Common
{
    /// <summary>
    /// Provides a connection to an QuasaRo SDK Remote server.
    /// </summary>
    public class Iv4Connection
    {
        // web.config or different quasaro.client config path
        private string _quasaroClientConfigPath = null;
        private static string _vaultName = "Importerad media";
        // where Open takes its client from; null means the SDK client of the client section
        private readonly Func<Client.Client> _clientSource;

        public Iv4Connection()
        {
        }

        public Iv4Connection(Func<Client.Client> clientSource)
        {
            _clientSource = clientSource;
        }

        #region Public Properties
        /// <summary>
        /// Each read of these properties opens a new channel, and throws if Open has not yet set
        /// Client.
        /// </summary>
        public IMediaService MediaService { get { return Client.CreateChannel<IMediaService>(); } }
        public IMediaContentService MediaContentService { get { return Client.CreateChannel<IMediaContentService>(); } }
        public IUploadService UploadService { get { return Client.CreateChannel<IUploadService>(); } }
        public IVaultService VaultService { get { return Client.CreateChannel<IVaultService>(); } }
        public ICategoryService CategoryService { get { return Client.CreateChannel<ICategoryService>(); } }
        public IMetadataDefinitionService MetadataDefinitionService { get { return Client.CreateChannel<IMetadataDefinitionService>(); } }

        public static string VaultName
        {
            get { return _vaultName; }
            set { _vaultName = value; }
        }

        public string QuasaRoClientConfigPath
        {
            get { return _quasaroClientConfigPath; }
            set
            {
                // Setting the same path again is a no-op, so repeated assignment never rewrites
                // the local file or reloads the section.
                if (_quasaroClientConfigPath == value)
                    return;

                _quasaroClientConfigPath = value;
                
                // copy to this folder so client can use it
                var localConfigCopyFilePath = Path.GetFullPath(Path.Combine(".", "quasaro.client.config"));
                // When the path already names the local copy, nothing is written and the current
                // section is left unchanged.
                if (_quasaroClientConfigPath != localConfigCopyFilePath)
                {
                    if (_quasaroClientConfigPath.EndsWith("web.config"))
                    {
                        // Only the quasaro.client element is lifted out of a web.config; the
                        // new document holds that element alone as its root, so the copy is a
                        // standalone client config.
                        var root = XDocument.Load(_quasaroClientConfigPath);
                        var element = root.XPathSelectElement("/configuration/quasaro.client");

                        var doc = new XDocument { Declaration = new XDeclaration("1.0", "utf-8", "yes") };
                        doc.Add(element);
                        doc.Save(localConfigCopyFilePath);
                    }
                    else
                    {
                        File.Copy(_quasaroClientConfigPath, localConfigCopyFilePath, true);
                    }

                    // update our Instance to use the new one
                    ClientConfigurationSection.Instance = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).GetSection("quasaro.client") as ClientConfigurationSection;

                    // Turned off after the section is reassigned, so it applies to the section
                    // just read from the copied config rather than to the one replaced.
                    ClientConfigurationSection.Instance.EnableClientCache = false;
                }
            }
        }

        public Client.Client Client { get; private set; }

        public bool Open()
        {
            this.Client = _clientSource != null ? _clientSource() : ClientFactory.GetSdkClient();
            // Returns false rather than throwing when the factory yields no client.
            return this.Client != null;
        }

        public bool Open(ClientConfigurationSection section)
        {
            // Replaces the process-wide section, so it also affects any other connection opened
            // later.
            ClientConfigurationSection.Instance = section;

            return Open();
        }
        #endregion
    }
}
