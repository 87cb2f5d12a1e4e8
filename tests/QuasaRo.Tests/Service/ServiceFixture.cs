using System;
using System.IO;
using System.Threading;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Web.Caching;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Security;
using QuasaRo.Core.License;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.Service;
using QuasaRo.Core.Windows;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.DataAccess.Repositories;
using IMediaContentService = QuasaRo.Core.Common.Services.IMediaContentService;
using QuasaRo.Tests.DataAccess;

namespace QuasaRo.Tests.Service
{
    /// <summary>
    /// The core services as CoreServiceContainerConfigurator wires them, on the data-access
    /// fixture's updated database on the SQL Server stand-in (its "Database" connection string);
    /// services act for the core's administrator.
    /// </summary>
    public sealed class ServiceFixture
    {
        static readonly object Lock = new object();
        static DataAccessFixture _configuredFor;
        const string DiskStorageType = "QuasaRo.Core.Storage.DiskStorage.DiskStorage,QuasaRo.Core.Storage";

        public ServiceFixture(DataAccessFixture db)
        {
            lock (Lock)
            {
                if (_configuredFor == db) return;
                // a container as the web host builds it: its base registrations, then the
                // configurator (which installs the data access itself)
                IVObjectFactory.Initialize(x =>
                {
                    x.For<IConfiguration>().Use(new DefaultConfiguration { ConnectionString = db.ConnectionString });
                    x.For<IObjectCache>().Use(HttpRuntimeObjectCache.Default);
                    x.For<IInProcessObjectCache>().Use(HttpRuntimeObjectCache.Default);
                });
                IVObjectFactory.Container.Configure<CoreServiceContainerConfigurator>();
                // the licensing server's address points at 127.0.0.1, where nothing answers
                LicenseActivator.ManagementApiUrl = "http://127.0.0.1:9/";
                // what the web host binds next to the configurator
                IVObjectFactory.Container.Configure(x =>
                {
                    x.For<ILicenseManager>().Use<LicenseManager>().Singleton();
                    x.For<ILicenseActivator>().Use<LicenseActivator>().Singleton();
                });
                _configuredFor = db;
            }
        }

        /// <summary>
        /// A service from the service factory, acting for the core's administrator.
        /// </summary>
        public T Service<T>() where T : IService
        {
            if (!(Thread.CurrentPrincipal is QuasaRoCorePrincipal))
            {
                QuasaRoCorePrincipal.ImpersonateCurrentThread();
            }
            return IVObjectFactory.GetInstance<IServiceFactory>().GetService<T>();
        }

        /// <summary>
        /// A new media item in a new vault, uploaded as the web host's upload does it (the Windows
        /// platform plug-in keeps uploads in the upload folder) and then analysed and stored in the
        /// disk storage as StoreMediaJob does it.
        /// </summary>
        public MediaItem NewMediaItem(string name)
        {
            var root = Path.Combine(Path.GetTempPath(), "quasaro-c022-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "upload"));
            Directory.CreateDirectory(Path.Combine(root, "disk"));
            CoreConfigurationSection.Instance.UploadFolder = Path.Combine(root, "upload");
            CoreConfigurationSection.Instance.AppSettings["DiskStorage_SavePath"] = Path.Combine(root, "disk");
            var uploads = new UploadWindows();
            IVObjectFactory.Container.Configure(x => x.For<IUpload>().Use(uploads));
            var storages = IVObjectFactory.GetInstance<IMediaContentRepository>();
            if (!storages.GetMediaStorageTypeId(DiskStorageType).HasValue)
            {
                storages.RegisterMediaStorageType(DiskStorageType, 1);
                CacheEventHub.Instance.Notify(this, CacheEventType.MediaStorageCreated);
            }
            var vault = Service<IVaultService>().Save(new Vault { Name = name }, VaultServiceSaveOptions.Vault);
            var upload = Service<IUploadService>().UploadFileContent(new MemoryStream(new byte[] { 65, 66, 67 }), null);
            var content = Service<IMediaContentService>();
            var item = content.StoreContentInVault(upload, name + ".txt", "text/plain", vault.Id);
            var original = content.GetOriginalMediaContentReference(item.MediaVersion.Id);
            var id = new UploadContentId(original.MediaStorageValue);
            content.AnalyzeAndUpdateUploadedMedia(original, uploads, id, new BinaryHttpMediaContent { Name = original.Name, ContentType = original.ContentType });
            using (var source = uploads.Read(id, original.MediaContentReferenceId, null, MediaContentRequestFormat.All))
            {
                content.StoreContent(original, new BinaryHttpMediaContent(original, source));
            }
            return item;
        }
    }
}
