/*
 * Keeps process-wide copies of rarely changing data loaded through repositories and services
 * resolved from IVObjectFactory. It holds media plugin lists, type registrations, the original
 * media format, the global role helper, publishing sources, vaults, consent data and client
 * identities, plus two keyed maps for system formats and translations. The constructor passes a
 * loader delegate to a cache wrapper for each value. It then subscribes CacheTriggered to
 * CacheEventHub, so each incoming event drops or marks for reload only the caches built from the
 * changed data. Static counters are incremented inside the loaders, so they count rebuilds rather
 * than reads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.Cache;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DataAccess;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Lib.Collections.Specialized;
using Newtonsoft.Json;


namespace QuasaRo.Core.Service
{
    public class ApplicationInstanceCache : IApplicationInstanceCache
    {
        /// <summary>
        /// Shared by the TypeRegistrations loader and the invalidation in CacheTriggered, so both
        /// must use this same key or change events would stop clearing the cached registrations.
        /// </summary>
        private const string TypeRegistrationsCacheKey = "typeRegistrations";
        /// <summary>
        /// No case in CacheTriggered invalidates this key, so the original format is only rebuilt
        /// when the one-day time span passed to GetOrCreate runs out.
        /// </summary>
        private const string OriginalFormatCacheKey = "originalFormat";
        /// <summary>
        /// Static, so it counts every instance created in the process; the constructor increments
        /// it.
        /// </summary>
        public static int NoOfApplicationInstanceCaches = 0;

        /// <summary>
        /// These three counters are bumped only inside their loader delegates, so each value is the
        /// number of times that data was rebuilt from the repositories.
        /// </summary>
        public static int NoOfTypeRegistrationReloads = 0;
        public static int NoOfGlobalRoleHelperReloads = 0;
        public static int NoOfOriginalFormatReloads = 0;
        private static readonly ILog Log = LogManager.GetLogger(typeof(ApplicationInstanceCache));

        /// <summary>
        /// Each plugin list is marked for reload by the matching created or modified events in
        /// CacheTriggered; the NoOf...Reloads properties expose the wrappers' own reload counts.
        /// </summary>
        private readonly PluginInfoListCache<IMediaAnalyser> _activeMediaAnalysers;
        public int NoOfMediaAnalyzerReloads { get { return _activeMediaAnalysers.NoOfReloads; } }

        private readonly PluginInfoListCache<IMediaConverterBase> _activeMediaConverters;
        public int NoOfMediaConverterReloads { get { return _activeMediaConverters.NoOfReloads; } }

        private readonly PluginInfoListCache<IMediaStorage> _activeMediaStorages;
        public int NoOfMediaStorageReloads { get { return _activeMediaStorages.NoOfReloads; } }

        private readonly PropertyCache<GlobalRoleHelper> _globalRoleHelper;

        /// <summary>
        /// Null means the publishing sources have not been built yet or were reset;
        /// ResetPublishingSources sets it back to null, so the next read creates a fresh Lazy and
        /// queries the repository again.
        /// </summary>
        private Lazy<IDictionary<string, int>> _lazyPublishingSources = null;

        private readonly PropertyCache<IDictionary<int, DbVault>> _vaults;

        private readonly PropertyCache<ConsentAgreementSettings> _consentAgreementSettings;

        private readonly PropertyCache<IDictionary<IConsentUserAgreementKey, ConsentUserAgreementData>> _consentUserAgreements;

        private readonly PropertyCache<IDictionary<ConsentAgreementMailTemplateTypes, ConsentAgreementMailTemplate>> _consentAgreementMailTemplates;

        private readonly PropertyCache<IDictionary<string, DbClientIdentity>> _clientIdentities;

        public IReadOnlyCollection<CorePluginInfo<IMediaAnalyser>> ActiveMediaAnalysers
        {
            get { return _activeMediaAnalysers.Value; }
        }

        public IReadOnlyCollection<CorePluginInfo<IMediaConverterBase>> ActiveMediaConverters
        {
            get { return _activeMediaConverters.Value; }
        }

        public virtual IReadOnlyCollection<CorePluginInfo<IMediaStorage>> ActiveMediaStorages
        {
            get { return _activeMediaStorages.Value; }
        }

        public BiDirectionalDictionary<int, Type> TypeRegistrations
        {
            get
            {
                // Every registration row goes through TypeNameConverter. A row that cannot be
                // converted, or that repeats an Id already added (Dictionary.Add throws), is
                // logged and skipped, so the result can hold fewer entries than there are rows.
                // For example, rows 1, 2 and 2 give a map holding only the first row 2.
                return MicroCacheFactory.Instance.GetOrCreate(TypeRegistrationsCacheKey, _ =>
                {
                    List<DbTypeRegistration> typeRegistrations = IVObjectFactory.GetInstance<ITypeRegistrationRepository>().GetAll();
                    var converter = new TypeNameConverter();
                    var typeRegistrationsDictionary = new Dictionary<int, Type>();
                    foreach (var typeRegistration in typeRegistrations)
                    {
                        try
                        {
                            var type = converter.ConvertFrom(typeRegistration.Type) as Type;
                            // ConvertFrom may yield null or a non-Type object; throwing here
                            // routes that case into the catch below, so the logged error names the
                            // registration Id and the type string.
                            if (type == null) throw new ApplicationException(string.Format("Error reading TypeRegistration {0}. Cannot find type named {1}", typeRegistration.Id, typeRegistration.Type));
                            typeRegistrationsDictionary.Add(typeRegistration.Id, type);
                        }
                        catch (Exception e)
                        {
                            Log.Error("Error parsing TypeRegistration.", e);
                        }
                    }
                    NoOfTypeRegistrationReloads++;
                    return new BiDirectionalDictionary<int, Type>(typeRegistrationsDictionary);
                }, TimeSpan.FromDays(1));
            }
        }

        public OriginalFormat OriginalFormat
        {
            get
            {
                // Builds a default OriginalFormat, converts it to its database form and looks for
                // a matching stored row. When no row is found, it stores the new one. Either way,
                // the returned format is converted back from the database row rather than the
                // unsaved object. Because of the `as` cast, the result is null if the conversion
                // yields some other format type.
                return MicroCacheFactory.Instance.GetOrCreate(OriginalFormatCacheKey, _ =>
                {
                    IInnerMediaFormatService innerMediaFormatService = IVObjectFactory.GetInstance<IInnerMediaFormatService>();
                    IMediaFormatRepository mediaFormatRepository = IVObjectFactory.GetInstance<IMediaFormatRepository>();

                    var originalFormat = new OriginalFormat();

                    var originalDbMediaFormat = innerMediaFormatService.ConvertToDbFormat(originalFormat);

                    var dbMediaFormatInDb = mediaFormatRepository.Find(originalDbMediaFormat);
                    if (dbMediaFormatInDb != null)
                    {
                        originalDbMediaFormat = dbMediaFormatInDb;
                    }
                    else
                    {
                        mediaFormatRepository.Store(originalDbMediaFormat);
                    }

                    NoOfOriginalFormatReloads++;
                    return innerMediaFormatService.ConvertToFormat(originalDbMediaFormat) as OriginalFormat;
                }, TimeSpan.FromDays(1));
            }
        }

        public GlobalRoleHelper GlobalRoleHelper
        {
            get { return _globalRoleHelper.Value; }
        }

        public IDictionary<string, int> PublishingSources
        {
            get
            {
                // The `??` assignment creates the Lazy on first access. The dictionary maps each
                // Identifier to its PublishingSourceId using InvariantCultureIgnoreCase, so
                // lookups for "Web" and "web" find the same entry. Two identifiers that differ
                // only by case make ToDictionary throw, and a Lazy built this way caches that
                // exception, so it is rethrown on every read until ResetPublishingSources is
                // called.
                IDictionary<string, int> publishingSources = (_lazyPublishingSources ?? (_lazyPublishingSources = new Lazy<IDictionary<string, int>>(() =>
                {
                    IList<DbPublishingSource> dbPublishingSources = IVObjectFactory.GetInstance<IPublishedMediaContentRepository>().GetPublishingSources();
                    return dbPublishingSources.ToDictionary(ps => ps.Identifier, ps => ps.PublishingSourceId, StringComparer.InvariantCultureIgnoreCase);
                }))).Value;
                return publishingSources;
            }
        }

        public IDictionary<int, DbVault> Vaults
        {
            get
            { 
                return _vaults.Value;
            }
        }

        public ConsentAgreementSettings ConsentAgreementSettings
        {
            get 
            {
                return _consentAgreementSettings.Value;
            }
        }

        public IDictionary<IConsentUserAgreementKey, ConsentUserAgreementData> ConsentUserAgreements
        {
            get
            {
                return _consentUserAgreements.Value;
            }
        }

        public IDictionary<ConsentAgreementMailTemplateTypes, ConsentAgreementMailTemplate> ConsentAgreementMailTemplates
        {
            get
            {
                return _consentAgreementMailTemplates.Value;
            }   
        }

        public IDictionary<string, DbClientIdentity> ClientIdentities
        {
            get
            {
                return _clientIdentities.Value;
            }
        }

        public ApplicationInstanceCache()
        {
            NoOfApplicationInstanceCaches++;
            // Each storage type row becomes a plugin config of id, type name, priority and
            // settings; the wrapper builds its plugin list from these configs.
            _activeMediaStorages = new PluginInfoListCache<IMediaStorage>(() =>
            {
                return IVObjectFactory.GetInstance<IMediaContentRepository>().GetAllStorageTypes().
                    Select(s => new CorePluginInfoConfig(s.MediaStorageTypeId, s.Type, s.Priority, s.Settings));
            });

            // Analyser rows carry no settings, so null is passed where storages and converters
            // pass their Settings.
            _activeMediaAnalysers = new PluginInfoListCache<IMediaAnalyser>(() =>
            {
                return IVObjectFactory.GetInstance<IMediaAnalyserRepository>().GetAllMediaAnalyserTypes()
                    .Select(a => new CorePluginInfoConfig(a.MediaAnalyserTypeId, a.Type, a.Priority, null));
            });

            _activeMediaConverters = new PluginInfoListCache<IMediaConverterBase>(() =>
            {
                return IVObjectFactory.GetInstance<IMediaConversionRepository>().GetAllMediaConverterTypes()
                    .Select(c => new CorePluginInfoConfig(c.MediaConverterTypeId, c.Type, c.Priority, c.Settings));
            });

            // The helper is built from all global role identities and all vault access rows. For
            // that reason CacheTriggered also invalidates it on VaultModified, not just on role
            // identity events.
            System.Func<GlobalRoleHelper> globalRoleHelperGetter = () =>
            {
                IList<DbGlobalRoleIdentity> dbGlobalRoles = IVObjectFactory.GetInstance<IGlobalRoleIdentityRepository>().GetAll();
                IList<DbVaultAccess> dbVaultAccessAll = IVObjectFactory.GetInstance<IVaultRepository>().GetAllVaultAccess();
                NoOfGlobalRoleHelperReloads++;
                return new GlobalRoleHelper(dbGlobalRoles, dbVaultAccessAll);
            };

            _globalRoleHelper = new PropertyCache<GlobalRoleHelper>("GlobalRoleHelper", globalRoleHelperGetter,
                ApplicationSettings.Instance.CachePrefix);

            // Gives each vault a new empty VaultAccess list, then hangs every access row on the
            // vault whose VaultId it names. Rows for unknown vaults are dropped. For example,
            // vaults 1 and 2 with accesses for vaults 1, 1 and 3 give vault 1 two entries and
            // vault 2 none, and the row for vault 3 is ignored. Duplicate VaultIds make
            // ToDictionary throw.
            System.Func<IDictionary<int, DbVault>> vaultsGetter = () =>
            {
                var vaultRepository = IVObjectFactory.GetInstance<IVaultRepository>();
                var vaults = vaultRepository.GetAll().ToDictionary(v => v.VaultId, v =>
                {
                    v.VaultAccess = new List<DbVaultAccess>();
                    return v;
                });
                var vaultAccesses = vaultRepository.GetAllVaultAccess();
                if (vaultAccesses != null && vaultAccesses.Count > 0)
                {
                    foreach (var vaultAccess in vaultAccesses)
                    {
                        if (vaults.ContainsKey(vaultAccess.VaultId))
                        {
                            vaults[vaultAccess.VaultId].VaultAccess.Add(vaultAccess);
                        }
                    }
                }
                return vaults;
            };

            _vaults = new PropertyCache<IDictionary<int, DbVault>>("vaults", vaultsGetter, ApplicationSettings.Instance.CachePrefix);

            _consentAgreementSettings = new PropertyCache<ConsentAgreementSettings>("ConsentAgreementSettings", () =>
                {
                    // A missing stored settings object is replaced by a default instance, so this
                    // loader never yields null.
                    return IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>().ConsentAgreementSettings ??
                        new ConsentAgreementSettings();
                }, ApplicationSettings.Instance.CachePrefix);

            _consentAgreementMailTemplates = new PropertyCache<IDictionary<ConsentAgreementMailTemplateTypes, ConsentAgreementMailTemplate>>("ConsentAgreementMailTemplates", () =>
            {
                return IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>().GetObject<Dictionary<ConsentAgreementMailTemplateTypes, ConsentAgreementMailTemplate>>("ConsentAgreementMailTemplates");
            }, ApplicationSettings.Instance.CachePrefix);

            _consentUserAgreements = new PropertyCache<IDictionary<IConsentUserAgreementKey, ConsentUserAgreementData>>("ConsentUserAgreements", () =>
            {
                // Each agreement is keyed by its own data object cast to IConsentUserAgreementKey.
                // ConsentUserAgreementKeyComparer.Default decides equality, so two agreements that
                // compare equal make ToDictionary throw.
                return IVObjectFactory.GetInstance<IConsentUserAgreementRepository>()
                        .GetAll()
                        .Select(c => c.ToConsentUserAgreementData())
                        .ToList()
                        .ToDictionary(userAgreementData => userAgreementData as IConsentUserAgreementKey, ConsentUserAgreementKeyComparer.Default);
            }, ApplicationSettings.Instance.CachePrefix);

            // Keyed by Id with the default ordinal, case-sensitive string comparer, unlike the
            // case-insensitive publishing source map.
            _clientIdentities = new PropertyCache<IDictionary<string, DbClientIdentity>>("ClientIdentities", () =>
                IVObjectFactory.GetInstance<IClientIdentityRepository>().GetAll().ToDictionary(c => c.Id, c => c), ApplicationSettings.Instance.CachePrefix);
            
            // Subscribing last means every cache field is already assigned before any event can
            // reach CacheTriggered.
            ReconnectToCacheEventHub();
        }

        public void ReconnectToCacheEventHub()
        {
            // Removing before adding leaves exactly one subscription for this instance, so
            // repeated calls never make one event invalidate twice. For a standard event, removing
            // a handler that was never added does nothing.
            CacheEventHub.Instance.Trigger -= CacheTriggered;
            CacheEventHub.Instance.Trigger += CacheTriggered;
        }

        private void CacheTriggered(object sender, CacheEventArgs e)
        {
            // Event types not listed fall through and change nothing. ForceClean invalidates only
            // the consent user agreements here, not the other caches.
            switch (e.EventType)
            {
                case CacheEventType.MediaAnalyserModified:
                case CacheEventType.MediaAnalyserCreated:
                    _activeMediaAnalysers.MarkForReload();
                    break;

                case CacheEventType.MediaConverterModified:
                case CacheEventType.MediaConverterCreated:
                    _activeMediaConverters.MarkForReload();
                    break;

                case CacheEventType.MediaStorageModified:
                case CacheEventType.MediaStorageCreated:
                    _activeMediaStorages.MarkForReload();
                    break;

                case CacheEventType.TypeRegistrationCreated:
                case CacheEventType.TypeRegistrationModified:
                    MicroCacheFactory.Instance.Invalidate(TypeRegistrationsCacheKey);
                    break;

                case CacheEventType.GlobalRoleIdentityModified:
                case CacheEventType.GlobalRoleIdentityApiAccessModified:
                    _globalRoleHelper.Invalidate();
                    break;
                case CacheEventType.VaultModified:
                    _vaults.Invalidate();
                    _globalRoleHelper.Invalidate();
                    break;
                case CacheEventType.VaultCreated:
                case CacheEventType.MediaStorageVaultModified:
                case CacheEventType.MediaStorageVaultCreated:
                case CacheEventType.MediaStorageVaultDeleted:
                    _vaults.Invalidate();
                    break;

                case CacheEventType.ClientIdentityCreated:
                case CacheEventType.ClientIdentityDeleted:
                case CacheEventType.ClientIdentityModified:
                    _clientIdentities.Invalidate();
                    break;

                case CacheEventType.PublishingSourceModified:
                    ResetPublishingSources();
                    break;
                case CacheEventType.ConsentAgreementSettingsModified:
                    _consentAgreementSettings.Invalidate();
                    break;
                case CacheEventType.ConsentAgreementMailTemplateModified:
                case CacheEventType.ConsentAgreementMailTemplatesModified:
                case CacheEventType.ConsentAgreementMailTemplateCreated:
                case CacheEventType.ConsentAgreementMailTemplateDeleted:
                    _consentAgreementMailTemplates.Invalidate();
                    break;
                case CacheEventType.TranslationsModified:
                    // The argument is normalised with the same MakeTranslationDictKey as
                    // GetTranslationAsync, so ("Title", "EN") removes the "title:en" entry. Events
                    // without a TranslationModifiedKey argument clear every cached translation.
                    TranslationModifiedKey translationModifiedKey = e.Argument as TranslationModifiedKey;
                    if (translationModifiedKey != null)
                    {
                        string dKey = MakeTranslationDictKey(translationModifiedKey.Key, translationModifiedKey.Lang);
                        if (_translations.ContainsKey(dKey))
                        {
                            // Another thread can remove the entry between ContainsKey and
                            // TryRemove; when TryRemove fails, the whole map is cleared so no
                            // stale value is left behind.
                            if (!_translations.TryRemove(dKey, out string _))
                            {
                                _translations.Clear();
                            }
                        }
                    }
                    else
                    {
                        _translations.Clear();
                    }
                    break;
                case CacheEventType.ConsentUserAgreementCreated:
                case CacheEventType.ConsentUserAgreementModified:
                case CacheEventType.ConsentUserAgreementDeleted:
                case CacheEventType.ConsentUserAgreements:
                case CacheEventType.ForceClean:
                    _consentUserAgreements.Invalidate();
                    break;
            }
        }

        /// <summary>
        /// Keyed by format type id and hash together, so the same hash under two type ids is stored
        /// as two separate entries.
        /// </summary>
        private readonly ConcurrentDictionary<Tuple<int, string>, MediaFormatBase> _systemFormatCache =
            new ConcurrentDictionary<Tuple<int, string>, MediaFormatBase>();

        /// <summary>
        /// Keys are lowercased "key:lang" strings; a missing translation is stored as an empty
        /// string so it is not fetched again.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _translations = new ConcurrentDictionary<string, string>();

        public void ResetPublishingSources()
        {
            _lazyPublishingSources = null;
        }

        private const int SystemFormatMaxCountDefault = 30000;
        private int _systemFormatMaxCount = SystemFormatMaxCountDefault;

        public void ClearSystemFormatCache()
        {
            _systemFormatCache.Clear();
        }

        public int SystemFormatCount
        {
            get
            {
                return _systemFormatCache.Count;
            }
        }

        public int SystemFormatMaxCount
        {
            get { return _systemFormatMaxCount; }
            set
            {
                // Zero or negative values fall back to the default; for example, setting 0 or -5
                // gives 30000, while 100 is kept as 100.
                _systemFormatMaxCount = value <= 0 ? SystemFormatMaxCountDefault : value;
            }
        }

        /// <summary>
        /// Returns a cached entry only when it is of type T; otherwise createFormat builds a new
        /// one. When createFormat is null or returns null, any entry under the key is removed and
        /// null is returned. If the map has reached SystemFormatMaxCount, it is emptied before the
        /// new format is added. For example, with (5, "abc") holding a format of type A, a request
        /// for type B finds A as B to be null, creates a B and replaces A.
        /// </summary>
        public T GetSystemFormat<T>(string formatHash, int formatTypeId, Func<T> createFormat) where T : MediaFormatBase
        {
            if (formatHash == null) throw new ArgumentNullException("formatHash");
            var key = Tuple.Create(formatTypeId, formatHash);

            if (_systemFormatCache.ContainsKey(key))
            {
                var foundFormat = _systemFormatCache[key] as T;
                if (foundFormat != null)
                {
                    return foundFormat;
                }
            }

            T systemFormat = null;
            if (createFormat != null)
            {
                systemFormat = createFormat();
            }
            if (systemFormat == null)
            {
                if (_systemFormatCache.ContainsKey(key))
                {
                    MediaFormatBase removedFormat;
                    _systemFormatCache.TryRemove(key, out removedFormat);
                }
                return null;
            }

            // Size is bounded by clearing everything rather than evicting single entries; with the
            // default max, the 30000th stored entry triggers a clear and the new format becomes
            // the only entry.
            if (_systemFormatCache.Count >= SystemFormatMaxCount)
            {
                _systemFormatCache.Clear();
                Log.Debug(string.Format("Cleared cache, passed {0}", SystemFormatMaxCount));
            }

            // The update delegate runs only when the key is already present, for example after a
            // type mismatch above or a concurrent add. It logs both formats and keeps the newly
            // created one.
            _systemFormatCache.AddOrUpdate(key, systemFormat, (_, currentFormat) =>
            {
                Log.Debug(
                    String.Format("MediaFormat in cache already exists: {0},{1}, replacing current {2}({3}) with " +
                                  "{4}({5}) asking for {6}. Current items {7}",
                        key.Item1, key.Item2, currentFormat.GetType().FullName, currentFormat.Id, systemFormat.GetType().FullName,
                        systemFormat.Id, typeof(T).FullName, _systemFormatCache.Count));
                return systemFormat;
            });
            return systemFormat;
        }

        /// <summary>
        /// Cache hits return without awaiting the repository. On a miss, a null result is stored as
        /// an empty string. Two concurrent misses for the same key can both query the repository,
        /// and the later indexer write wins.
        /// </summary>
        public async System.Threading.Tasks.Task<string> GetTranslationAsync(string key, string lang)
        {
            string dKey = MakeTranslationDictKey(key, lang);
            if (_translations.ContainsKey(dKey))
            {
                return _translations[dKey];
            }

            string translation = await IVObjectFactory.GetInstance<ITranslationRepository>().GetAsync(key, lang);
            if (translation == null)
            {
                translation = string.Empty;
            }
            _translations[dKey] = translation;
            return translation;
        }

        /// <summary>
        /// Lowercases both parts with invariant culture and joins them with a colon, so ("Welcome",
        /// "EN-us") becomes "welcome:en-us". A null key or lang throws NullReferenceException from
        /// ToLowerInvariant.
        /// </summary>
        private string MakeTranslationDictKey(string key, string lang)
        {
            key = key.ToLowerInvariant();
            lang = lang.ToLowerInvariant();
            return key + ":" + lang;
        }
    }
}
