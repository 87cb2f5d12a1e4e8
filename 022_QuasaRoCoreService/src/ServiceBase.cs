/*
 * Base class for the core services: it gives each service lazily created repositories and inner
 * services, the current user and a role check. Repositories come from RepositoryFactory and inner
 * services come from ServiceFactory, and each is created on first read and then reused for the
 * life of the instance. Every child service made through CreateService is handed this instance's
 * ServiceContext, ServiceFactory and RepositoryFactory, so a whole chain of services acts for the
 * same user with the same factories. A few shared helpers bypass the injected factories and are
 * resolved straight from IVObjectFactory.
 */
using System;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Util;

namespace QuasaRo.Core.Service
{
    [Serializable]
    internal abstract class ServiceBase : IServiceBase
    {

        #region Fields

        /// <summary>
        /// Backing fields for the repository properties below; each stays null until its property
        /// is first read.
        /// </summary>
        private IMediaContentRepository _mediaContentRepository;
        private IMediaAnalyserRepository _mediaAnalyserRepository;
        private IMediaConversionRepository _mediaConversionRepository;
        private IMediaItemRepository _mediaItemRepository;
        private IPublishedMediaContentRepository _publishedMediaContentRepository;

        /// <summary>
        /// These three are created eagerly as Lazy wrappers in the constructor, because readonly
        /// fields can only be assigned there; the repository itself is still built only when Value
        /// is first read.
        /// </summary>
        private readonly Lazy<IPublishDetailsRepository> _lazyPublishDetailsRepository;
        private readonly Lazy<ICollectionRepository> _lazyCollectionRepository;
        private readonly Lazy<IAgreementRepository> _lazyAgreementRepository;

        private IConsentUserAgreementRepository _consentUserAgreementRepository;
        private IConsentUserRepository _consentUserRepository;
        private IConsentAgreementRepository _consentAgreementRepository;
        private IMetadataRepository _metadataRepository;
        private ILanguageRepository _languageRepository;
        private IVaultRepository _vaultRepository;
        private ICategoryRepository _categoryRepository;
        private IMetadataDefinitionRepository _metadataDefinitionRepository;
        private IGlobalRoleIdentityRepository _globalRoleIdentityRepository;
        private IMediaFormatRepository _mediaFormatRepository;
        private ITypeRegistrationRepository _typeRegistrationRepository;
        private IClientIdentityRepository _clientIdentityRepository;
        private IMediaShareRepository _mediaShareRepository;
        private IOAuthAuthorizationTokenRepository _oAuthAuthorizationTokenRepository;
        private IOAuthRefreshTokenRepository _oAuthRefreshTokenRepository;
        private IScheduledJobRepository _scheduledJobRepository;
        private IMediaVersionRepository _mediaVersionRepository;
        private IQueuedOperationRepository _queuedOperationRepository;
        private IAuditHistoryRepository _auditHistoryRepository;

        private IInnerMediaConversionService _mediaConversionService;
        private IInnerMediaService _mediaService;
        private IInnerMediaVersionService _mediaVersionService;
        private IInnerMetadataService _metadataService;
        private IInnerMetadataDefinitionService _metadataDefinitionService;
        private IInnerVaultService _vaultService;
        private IInnerLanguageService _languageService;
        private IInnerMediaStorageService _mediaStorageService;
        private IInnerMediaContentService _mediaContentService;
        private IInnerGlobalRoleIdentityService _globalRoleIdentityService;
        private ITypeRegistrationService _typeRegistrationService;
        private IInnerMediaFormatService _mediaFormatService;
        private IInnerMediaAnalyserService _mediaAnalyserService;
        private IApplicationInstanceCache _applicationInstance;
        private ISearchService _searchService;
        /// <summary>
        /// Set once in the constructor and never replaced, unlike the lazily filled fields.
        /// </summary>
        private readonly ILog _log;
        private IMetadataDefinitionCache _iMetadataDefinitionCache;
        private IDbApplicationSettingsHelper _dbApplicationSettingsHelper;

        #endregion

        #region Properties

        /// <summary>
        /// Set by Dispose(bool) and never cleared, so once true it stays true for this instance.
        /// </summary>
        protected bool Disposed { get; private set; }

        protected IMediaContentRepository MediaContentRepository
        {
            // Creates the repository on first read and caches it in the field, so every later read
            // returns the same object. A change to RepositoryFactory after this point does not
            // replace a repository that is already cached. The other repository getters follow the
            // same pattern.
            get { return _mediaContentRepository ?? (_mediaContentRepository = CreateRepository<IMediaContentRepository>()); }
        }

        protected IMediaAnalyserRepository MediaAnalyserRepository
        {
            get { return _mediaAnalyserRepository ?? (_mediaAnalyserRepository = CreateRepository<IMediaAnalyserRepository>()); }
        }

        /// <summary>
        /// protected internal, so other types in this assembly can read it as well as subclasses.
        /// </summary>
        protected internal IMediaConversionRepository MediaConversionRepository
        {
            get { return _mediaConversionRepository ?? (_mediaConversionRepository = CreateRepository<IMediaConversionRepository>()); }
        }

        protected internal IMediaItemRepository MediaItemRepository
        {
            get { return _mediaItemRepository ?? (_mediaItemRepository = CreateRepository<IMediaItemRepository>()); }
        }

        protected IPublishedMediaContentRepository PublishedMediaContentRepository
        {
            get { return _publishedMediaContentRepository ?? (_publishedMediaContentRepository = CreateRepository<IPublishedMediaContentRepository>()); }
        }

        protected IPublishDetailsRepository PublishDetailsRepository
        {
            // Lazy built with only a factory delegate uses ExecutionAndPublication, so concurrent
            // first reads still run CreateRepository once and share its result.
            get { return _lazyPublishDetailsRepository.Value; }
        }

        protected ICollectionRepository CollectionRepository
        {
            get { return _lazyCollectionRepository.Value; }
        }

        protected IAgreementRepository AgreementRepository
        {
            get { return _lazyAgreementRepository.Value; }
        }

        protected IConsentUserAgreementRepository ConsentUserAgreementRepository
        {
            get { return _consentUserAgreementRepository ?? (_consentUserAgreementRepository = CreateRepository<IConsentUserAgreementRepository>()); }
        }

        protected IConsentUserRepository ConsentUserRepository
        {
            get { return _consentUserRepository ?? (_consentUserRepository = CreateRepository<IConsentUserRepository>()); }
        }

        protected IConsentAgreementRepository ConsentAgreementRepository
        {
            get { return _consentAgreementRepository ?? (_consentAgreementRepository = CreateRepository<IConsentAgreementRepository>()); }
        }

        protected IMetadataRepository MetadataRepository
        {
            get { return _metadataRepository ?? (_metadataRepository = CreateRepository<IMetadataRepository>()); }
        }

        protected ILanguageRepository LanguageRepository
        {
            get { return _languageRepository ?? (_languageRepository = CreateRepository<ILanguageRepository>()); }
        }

        protected IVaultRepository VaultRepository
        {
            get { return _vaultRepository ?? (_vaultRepository = CreateRepository<IVaultRepository>()); }
        }
        protected ICategoryRepository CategoryRepository
        {
            get { return _categoryRepository ?? (_categoryRepository = CreateRepository<ICategoryRepository>()); }
        }
        protected IMetadataDefinitionRepository MetadataDefinitionRepository
        {
            get { return _metadataDefinitionRepository ?? (_metadataDefinitionRepository = CreateRepository<IMetadataDefinitionRepository>()); }
        }

        /// <summary>
        /// Used by CreateRepository at call time and passed on to child services by CreateService;
        /// it can be replaced after construction, but only repositories created afterwards use the
        /// new value.
        /// </summary>
        public virtual IRepositoryFactory RepositoryFactory { get; set; }

        protected IGlobalRoleIdentityRepository GlobalRoleIdentityRepository
        {
            get { return _globalRoleIdentityRepository ?? (_globalRoleIdentityRepository = CreateRepository<IGlobalRoleIdentityRepository>()); }
        }
        protected IMediaFormatRepository MediaFormatRepository
        {
            get { return _mediaFormatRepository ?? (_mediaFormatRepository = CreateRepository<IMediaFormatRepository>()); }
        }
        protected ITypeRegistrationRepository TypeRegistrationRepository
        {
            get { return _typeRegistrationRepository ?? (_typeRegistrationRepository = CreateRepository<ITypeRegistrationRepository>()); }
        }

        protected IClientIdentityRepository ClientIdentityRepository
        {
            get { return _clientIdentityRepository ?? (_clientIdentityRepository = CreateRepository<IClientIdentityRepository>()); }
        }

        protected IMediaShareRepository MediaShareRepository
        {
            get { return _mediaShareRepository ?? (_mediaShareRepository = CreateRepository<IMediaShareRepository>()); }
        }
        protected IOAuthAuthorizationTokenRepository OAuthAuthorizationTokenRepository
        {
            get { return _oAuthAuthorizationTokenRepository ?? (_oAuthAuthorizationTokenRepository = CreateRepository<IOAuthAuthorizationTokenRepository>()); }
        }
        protected IOAuthRefreshTokenRepository OAuthRefreshTokenRepository
        {
            get { return _oAuthRefreshTokenRepository ?? (_oAuthRefreshTokenRepository = CreateRepository<IOAuthRefreshTokenRepository>()); }
        }
        protected IScheduledJobRepository ScheduledJobRepository
        {
            get { return _scheduledJobRepository ?? (_scheduledJobRepository = CreateRepository<IScheduledJobRepository>()); }
        }
        protected IMediaVersionRepository MediaVersionRepository
        {
            get { return _mediaVersionRepository ?? (_mediaVersionRepository = CreateRepository<IMediaVersionRepository>()); }
        }
        protected IQueuedOperationRepository QueuedOperationRepository
        {
            get { return _queuedOperationRepository ?? (_queuedOperationRepository = CreateRepository<IQueuedOperationRepository>()); }
        }
        protected IAuditHistoryRepository AuditHistoryRepository
        {
            get { return _auditHistoryRepository ?? (_auditHistoryRepository = CreateRepository<IAuditHistoryRepository>()); }
        }

        #endregion

        #region IServices

        protected IInnerMediaConversionService MediaConversionService
        {
            // Creates the inner service on first read through CreateService, so it inherits this
            // instance's context and factories, then caches it. The other service getters below
            // work the same way.
            get { return _mediaConversionService ?? (_mediaConversionService = CreateService<IInnerMediaConversionService>()); }
        }

        protected internal IInnerMediaService MediaService
        {
            get { return _mediaService ?? (_mediaService = CreateService<IInnerMediaService>()); }
        }

        protected internal IInnerMediaVersionService MediaVersionService
        {
            get { return _mediaVersionService ?? (_mediaVersionService = CreateService<IInnerMediaVersionService>()); }
        }

        protected IInnerMetadataService MetadataService
        {
            get { return _metadataService ?? (_metadataService = CreateService<IInnerMetadataService>()); }
        }

        protected IInnerMetadataDefinitionService MetadataDefinitionService
        {
            get { return _metadataDefinitionService ?? (_metadataDefinitionService = CreateService<IInnerMetadataDefinitionService>()); }
        }

        protected internal IInnerVaultService VaultService
        {
            get { return _vaultService ?? (_vaultService = CreateService<IInnerVaultService>()); }
        }

        protected internal IInnerLanguageService LanguageService
        {
            get { return _languageService ?? (_languageService = CreateService<IInnerLanguageService>()); }
        }

        protected IInnerMediaStorageService MediaStorageService
        {
            get { return _mediaStorageService ?? (_mediaStorageService = CreateService<IInnerMediaStorageService>()); }
        }

        protected internal IInnerMediaContentService MediaContentService
        {
            get { return _mediaContentService ?? (_mediaContentService = CreateService<IInnerMediaContentService>()); }
        }

        protected IInnerGlobalRoleIdentityService GlobalRoleIdentityService
        {
            get { return _globalRoleIdentityService ?? (_globalRoleIdentityService = CreateService<IInnerGlobalRoleIdentityService>()); }
        }

        protected ITypeRegistrationService TypeRegistrationService
        {
            // The factory is asked for IInnerTypeRegistrationService, but the result is held and
            // exposed through the ITypeRegistrationService type.
            get { return _typeRegistrationService ?? (_typeRegistrationService = CreateService<IInnerTypeRegistrationService>()); }
        }
        protected internal IInnerMediaFormatService MediaFormatService
        {
            get { return _mediaFormatService ?? (_mediaFormatService = CreateService<IInnerMediaFormatService>()); }
        }
        protected IInnerMediaAnalyserService MediaAnalyserService
        {
            get { return _mediaAnalyserService ?? (_mediaAnalyserService = CreateService<IInnerMediaAnalyserService>()); }
        }
        /// <summary>
        /// Read by CreateService on every call and also copied into each child service it creates.
        /// </summary>
        public virtual IServiceFactory ServiceFactory { get; set; }

        #endregion

        protected IApplicationInstanceCache ApplicationInstance
        {
            // Resolved from IVObjectFactory rather than ServiceFactory, so it ignores the injected
            // factories and gets no context copied into it; MetadataDefinitionCache and
            // DbApplicationSettingsHelper below are resolved the same way.
            get { return _applicationInstance ?? (_applicationInstance = IVObjectFactory.GetInstance<IApplicationInstanceCache>()); }
        }

        protected ISearchService SearchService
        {
            // Created through CreateService as IInnerSearchService and exposed as ISearchService.
            get { return _searchService ?? (_searchService = CreateService<IInnerSearchService>()); }
        }


        public virtual QuasaRo.Common.Data.IUser CurrentUser
        {
            // Not cached: each read goes back to ServiceContext, so replacing ServiceContext
            // changes the user seen from then on.
            get { return ServiceContext.CurrentUser; }
        }

        protected ILog Log
        {
            get { return _log; }
        }

        public virtual IServiceContext ServiceContext { get; set; }

        protected IMetadataDefinitionCache MetadataDefinitionCache
        {
            get { return _iMetadataDefinitionCache ?? (_iMetadataDefinitionCache = IVObjectFactory.GetInstance<IMetadataDefinitionCache>()); }
        }

        protected IDbApplicationSettingsHelper DbApplicationSettingsHelper
        {
            get { return _dbApplicationSettingsHelper ?? (_dbApplicationSettingsHelper = IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>()); }
        }

        /// <summary>
        /// Each null argument falls back to a default: a CurrentUserServiceContext, the
        /// ICoreServiceFactory from IVObjectFactory, or a new StructureMapRepositoryFactory.
        /// </summary>
        protected ServiceBase(IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory)
        {
            ServiceContext = serviceContext ?? new CurrentUserServiceContext();
            ServiceFactory = serviceFactory ?? IVObjectFactory.GetInstance<ICoreServiceFactory>();
            RepositoryFactory = repositoryFactory ?? new StructureMapRepositoryFactory();
            // GetType() here is object's runtime-type method, so the logger is named after the
            // concrete subclass rather than ServiceBase.
            _log = LogManager.GetLogger(GetType());
            // The method group binds CreateRepository to this instance, so it runs against
            // whatever RepositoryFactory is set when Value is first read, not necessarily the one
            // set on the line above.
            _lazyPublishDetailsRepository = new Lazy<IPublishDetailsRepository>(CreateRepository<IPublishDetailsRepository>);
            _lazyCollectionRepository = new Lazy<ICollectionRepository>(CreateRepository<ICollectionRepository>);
            _lazyAgreementRepository = new Lazy<IAgreementRepository>(CreateRepository<IAgreementRepository>);
        }

        #region Factory methods

        /// <summary>
        /// Returns a service from ServiceFactory after overwriting its context and both factories
        /// with this instance's values. Whatever context or factories the child started with are
        /// replaced, which keeps the current user consistent down a chain of services.
        /// </summary>
        protected T CreateService<T>() where T : class, IServiceBase
        {
            var service = ServiceFactory.GetService<T>();
            service.ServiceContext = ServiceContext;
            service.ServiceFactory = ServiceFactory;
            service.RepositoryFactory = RepositoryFactory;
            return service;
        }

        protected T CreateRepository<T>() where T : class, IIvRepositoryBase
        {
            // T must be a class implementing IIvRepositoryBase; the factory decides the concrete
            // type returned.
            var repository = RepositoryFactory.GetRepository<T>();

            // Only repositories deriving from IvRepositoryBase are given the factory; any other
            // implementation is returned as the factory produced it.
            var genericRepository = repository as IvRepositoryBase;
            if (genericRepository != null)
            {
                genericRepository.RepositoryFactory = RepositoryFactory;
            }
            return repository;
        }

        #endregion

        #region Dispose

        public virtual void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only marks the instance disposed; a repeated call returns at the first check and does
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (Disposed)
                return;

            Disposed = true;
        }

        #endregion

        #region Authentication

        /// <summary>
        /// Returns when the role check passes and throws UnauthorizedAccessException when it fails;
        /// CurrentUser must be non-null whenever minimumRole is not None.
        /// </summary>
        protected void ThrowUnlessRole(GlobalRoles minimumRole, string message = null)
        {
            if (minimumRole == GlobalRoles.None)
            {
                return; // everyone ok
            }

            // everyone ok if superuser
            const GlobalRoles superuserMask = GlobalRoles.Administrator;
            // Flag test: the user passes when every bit of Administrator is set in their
            // GlobalRoles, whatever minimumRole asks for.
            if ((CurrentUser.GlobalRoles & superuserMask) == superuserMask)
            {
                return;
            }

            // Every bit of minimumRole must be present. For example, if minimumRole combines two
            // flags and the user holds only one of them, the masked value differs from minimumRole
            // and the call throws.
            if ((CurrentUser.GlobalRoles & minimumRole) != (minimumRole))
            {
                throw new UnauthorizedAccessException(message ?? "User is not authorized to perform the requested action.");
            }
        }
        #endregion

    }
}
