/*
 * Holds the state of one media item find request and computes derived data lazily, keeping each
 * result in a private field so it is computed at most once until cleared. A caller assigns
 * DbMediaItems, Query and MediaFormats. The other properties then build from those: vault ids,
 * vault metadata definitions, a per-vault flag index, the language id, media content references
 * with and without the original format, and the media base URI. Query must be set before
 * LanguageId, MediaBaseUri or CalculateIsNullFilter are read. MediaFormats must be set before the
 * first content reference read, because the original-format decision is cached.
 * CalculateIsNullFilter passes each metadata query in Query.Populate.Metadata through
 * IsQueryMatch, which consults VaultMetadataHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Service
{
    /// <summary>
    /// Once computed, cached values are cleared only by the DbMediaItems setter, and only the vault
    /// id list and vault definitions. The helper, language, formats, content references and base
    /// URI keep their first result.
    /// </summary>
    internal class FindContext
    {

        private static readonly ILog Log = LogManager.GetLogger(typeof(FindContext));

        private readonly ServiceBase _serviceBase;
        private IList<DbMediaItem> _dbMediaItems;
        private List<int> _vaultIdList;
        private IList<DbVaultMetadataDefinition> _vaultMetadataDefinitions;
        private VaultMetadataDefinitionHelper _vaultMetadataHelper;
        private int? _languageId;
        private OriginalFormat _originalFormat;
        private Dictionary<int, List<DbMediaContentReference>> _mediaContentReferencesIncludingOriginal;
        /// <summary>
        /// Nullable so that "not yet computed" can be told apart from a computed false.
        /// </summary>
        private bool? _isOriginalConversionRequested;
        private Dictionary<int, List<DbMediaContentReference>> _requestedMediaContentReferences;
        private Dictionary<int, DbMediaContentReference> _originalContentReferencesDictionary;
        private List<DbMediaContentReference> _originalContentReferences;
        private IConfiguration _configuration;
        private Uri _mediaBaseUri;

        private MediaItemQuery _query;

        public IList<DbMediaItem> DbMediaItems
        {
            get { return _dbMediaItems; }
            set
            {
                // For lists this is reference equality, so assigning the same instance keeps the
                // caches. A different list drops the vault ids and vault definitions, so they are
                // rebuilt from the new items.
                if (!Equals(_dbMediaItems, value))
                {
                    _dbMediaItems = value;
                    _vaultIdList = null;
                    _vaultMetadataDefinitions = null;
                }
            }
        }

        /// <summary>
        /// Read by IsOriginalConversionRequested and the content reference lookup; changes after
        /// their first read have no effect because both cache their results.
        /// </summary>
        public IList<MediaFormatBase> MediaFormats { get; set; }

        public List<int> VaultIdList
        {
            get
            {
                // Items without a VaultId count as vault 0; for vault ids 3, 3 and null the list
                // is [3, 0]. Stays null while DbMediaItems is unassigned.
                if (_vaultIdList == null && DbMediaItems != null)
                {
                    _vaultIdList = DbMediaItems
                        .Select(m => m.VaultId.GetValueOrDefault())
                        .Distinct()
                        .ToList();
                }
                return _vaultIdList;
            }
        }

        public IList<DbVaultMetadataDefinition> VaultMetadataDefinitions
        {
            get
            {
                if (_vaultMetadataDefinitions == null)
                {
                    if (DbMediaItems == null)
                    {
                        throw new ApplicationException("Must assign DbMediaItems before requesting VaultMetadataDefinitions");
                    }
                    // Fetched once for all distinct vault ids of the current items.
                    _vaultMetadataDefinitions = IVObjectFactory.GetInstance<IApplicationInstanceCache>().GetVaultMetadataDefinitions(VaultIdList);
                }
                return _vaultMetadataDefinitions;
            }
        }

        public MediaItemQuery Query
        {
            get { return _query; }
            set
            {
                _query = value;
                // Assigning Query immediately resolves CorePublishInfo from its
                // Populate.PublishInfo, so the value's Populate is dereferenced here.
                CorePublishInfo = IVObjectFactory.GetInstance<IApplicationInstanceCache>().GetCorePublishInfo(_query.Populate.PublishInfo);
            }
        }

        public IList<DbMetadataDefinition> MetadataDefinitions { get; set; }

        public VaultMetadataDefinitionHelper VaultMetadataHelper
        {
            get
            {
                // Built on first read from VaultMetadataDefinitions, which throws unless
                // DbMediaItems is assigned; the setter lets a caller supply a ready helper
                // instead.
                return _vaultMetadataHelper
                    ?? (_vaultMetadataHelper = new VaultMetadataDefinitionHelper(VaultMetadataDefinitions));
            }
            set { _vaultMetadataHelper = value; }
        }

        public int? LanguageId
        {
            get
            {

                // The lookup runs only when nothing is cached and the query names a language. If
                // the service returns null, _languageId stays null and the next read repeats the
                // lookup.
                if (!this._languageId.HasValue && !String.IsNullOrEmpty(Query.Populate.Language))
                {
                    var DbLanguage = _serviceBase.LanguageService.GetDbLanguage(Query.Populate.Language);
                    if (DbLanguage != null)
                        _languageId = DbLanguage.LanguageId;
                }
                return _languageId;
            }
            set { _languageId = value; }
        }

        public OriginalFormat OriginalFormat
        {
            get { return _originalFormat
                        ?? (_originalFormat = _serviceBase.MediaFormatService.OriginalFormat); }
        }

        public Dictionary<int, List<DbMediaContentReference>> MediaContentReferencesIncludingOriginal
        {
            get
            {
                if (_mediaContentReferencesIncludingOriginal == null)
                {
                    if (DbMediaItems == null)
                    {
                        throw new ApplicationException("Must assign DbMediaItems before requesting MediaContentReferencesIncludingOriginal");
                    }

                    // A new list is built so that adding the original format does not change the
                    // caller's MediaFormats list.
                    var mediaFormats = new List<MediaFormatBase>();
                    if (this.MediaFormats != null && this.MediaFormats.Count > 0)
                    {
                        mediaFormats.AddRange(this.MediaFormats);
                    }
                    // if original format conversion is not requested explicitly it is just added to the request
                    // in case caller needs information about the original images.
                    if (!IsOriginalConversionRequested)
                    {
                        mediaFormats.Add(this.OriginalFormat);
                    }

                    // Example: with MediaFormats [A, B] and no original requested, the service
                    // receives [A, B, Original] and true as its last argument. Each item
                    // contributes its MediaVersion.
                    _mediaContentReferencesIncludingOriginal = _serviceBase.MediaContentService.GetOrCreateMediaContentReferenceDictionary(
                        DbMediaItems.Select(m => m.MediaVersion).ToList(),
                        mediaFormats,
                        this.CorePublishInfo,
                        !IsOriginalConversionRequested);
                }
                return _mediaContentReferencesIncludingOriginal;
            }
        }

        protected bool IsOriginalConversionRequested
        {
            get
            {
                if (_isOriginalConversionRequested == null)
                {
                    // Matching is by Id. A null or empty MediaFormats gives false.
                    _isOriginalConversionRequested =
                        MediaFormats != null && MediaFormats.Count > 0 && MediaFormats.Any(z => z.Id == OriginalFormat.Id);
                }
                return _isOriginalConversionRequested.Value;
            }
        }

        public Dictionary<int, List<DbMediaContentReference>> RequestedMediaContentReferences
        {
            get
            {
                // Example: if version 7 maps to [A, Original] and the original was not requested,
                // the result maps 7 to [A] in a new dictionary. When it was requested, both
                // properties share one dictionary instance.
                if (_requestedMediaContentReferences == null)
                {
                    if (IsOriginalConversionRequested)
                    {
                        // all references are the requested ones
                        _requestedMediaContentReferences = MediaContentReferencesIncludingOriginal;
                    }
                    else
                    {
                        // remove original conversion from results
                        _requestedMediaContentReferences = MediaContentReferencesIncludingOriginal
                            .ToDictionary(
                                m => m.Key,
                                m => m.Value.Where(f => f.MediaFormatId != OriginalFormat.Id).ToList());
                    }
                }
                return _requestedMediaContentReferences;
            }
        }

        public Dictionary<int, DbMediaContentReference> OriginalContentReferencesDictionary
        {
            get
            {
                // Keyed by VersionId. Two original references with the same VersionId make
                // ToDictionary throw.
                return _originalContentReferencesDictionary
                    ?? (_originalContentReferencesDictionary =
                        OriginalContentReferences.ToDictionary(m => m.VersionId, m => m));
            }
        }

        public List<DbMediaContentReference> OriginalContentReferences
        {
            get
            {
                // Takes the first original-format reference from each list. First throws
                // InvalidOperationException if some list has none.
                return _originalContentReferences
                    ?? (_originalContentReferences = MediaContentReferencesIncludingOriginal
                        .Select(m => m.Value.First(f => f.MediaFormatId == OriginalFormat.Id))
                        .ToList());
            }
        }

        public IConfiguration Configuration
        {
            // Resolved once from IVObjectFactory and reused.
            get { return _configuration ?? (_configuration = IVObjectFactory.GetInstance<IConfiguration>()); }
        }

        public Uri MediaBaseUri
        {
            get
            {
                if (_mediaBaseUri == null)
                {
                    // A MediaUrlBase from the query takes priority; otherwise the base is the
                    // application virtual path as a relative URI.
                    if (!String.IsNullOrEmpty(Query.MediaUrlBase))
                    {
                        try
                        {
                            // appending relative application virtual path if requested by caller
                            // to domain url in MediaUrlBase property
                            string fixedUrl = EnsureCorrectApplicationPath(Query.MediaUrlBase);
                            _mediaBaseUri = new Uri(VirtualPathUtility.AppendTrailingSlash(fixedUrl), UriKind.RelativeOrAbsolute);
                        }
                        catch(Exception ex)
                        {
                            // The failure is logged with the offending value and rethrown with its
                            // stack kept. _mediaBaseUri stays null, so the next read tries again.
                            Log.Error("Error parsing MediaBaseUri. Query.MediaUrlBase:" + Query.MediaUrlBase, ex);
                            throw;
                        }
                    }
                    else
                    {
                        _mediaBaseUri = new Uri(Configuration.ApplicationVirtualPath, UriKind.Relative);
                    }
                }
                return _mediaBaseUri;
            }
        }

        public Dictionary<int, List<Metadata>> MetadataDictionary { get; set; }

        public CorePublishInfo CorePublishInfo { get; private set; }

        public FindContext(ServiceBase serviceBase)
        {
            this._serviceBase = serviceBase;
        }

        private string EnsureCorrectApplicationPath(string baseUrl)
        {
            if(!baseUrl.ToLower().TrimEnd('/').EndsWith(Configuration.ApplicationVirtualPath.ToLower().TrimEnd('/')))
            {
                return baseUrl + Configuration.ApplicationVirtualPath;
            }
            return baseUrl;
        }

        /// <summary>
        /// Returns true only when at least one query matches and all matching IsNull values are
        /// true. It returns false only when all of them are false. Example: matching values true
        /// and null fail the first test, because null counts as false there, and fail the second,
        /// because null is not false, so the result is null.
        /// </summary>
        public bool? CalculateIsNullFilter(DbMetadataDefinition metadataDefinition, DbMediaItem mediaItem)
        {
            var matchingMetadataQueries = FindMatchingMetadataQueries(metadataDefinition, mediaItem);
            // no filters
            // one filter with isNull specified as null (no filtering for metadata definition)
            if (matchingMetadataQueries != null && matchingMetadataQueries.Count > 0)
            {
                // all specified isNull filters are true
                if (matchingMetadataQueries.All(x => x.Filter.IsNull.GetValueOrDefault()))
                {
                    return true;
                }
                // all specified isNull filters are false
                else if (matchingMetadataQueries.All(x => x.Filter.IsNull == false))
                {
                    return false;
                }
            }
            // ambigious filtering - matching isNull filters with different values - null value.
            return null;
        }

        private IList<MetadataQuery> FindMatchingMetadataQueries(DbMetadataDefinition metadataDefinition, DbMediaItem mediaItem)
        {
            // Every query in Query.Populate.Metadata is tested, so Query must be set before this
            // runs.
            return Query.Populate.Metadata
                .Where((query) => IsQueryMatch(query, metadataDefinition, mediaItem))
                .ToList();
        }

        private bool IsQueryMatch(MetadataQuery query, DbMetadataDefinition metadataDefinition, DbMediaItem mediaItem)
        {
            // Each criterion is optional: null name, type or id skips that test, and the three
            // flags apply only when true. Name matching ignores case under the current culture.
            if (query.Filter.Name != null && !string.Equals(query.Filter.Name, metadataDefinition.Name, StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }
            if (query.Filter.MetadataDefinitionType != null &&
                query.Filter.MetadataDefinitionType != metadataDefinition.MetadataDefinitionType)
            {
                return false;
            }
            if (query.Filter.MetadataDefinitionId != null &&
                query.Filter.MetadataDefinitionId != metadataDefinition.MetadataDefinitionId)
            {
                return false;
            }
            // An item without a vault is looked up as vault 0. An unknown vault or definition
            // makes these helper checks return false, so the query does not match.
            if (query.Filter.IsAltText && !VaultMetadataHelper.IsAltText(mediaItem.VaultId.GetValueOrDefault(), metadataDefinition.MetadataDefinitionId))
            {
                return false;
            }
            if (query.Filter.IsTitle && !VaultMetadataHelper.IsTitle(mediaItem.VaultId.GetValueOrDefault(), metadataDefinition.MetadataDefinitionId))
            {
                return false;
            }
            if (query.Filter.IsDefinedInVault && !VaultMetadataHelper.IsDefinedInVault(mediaItem.VaultId.GetValueOrDefault(), metadataDefinition.MetadataDefinitionId))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Indexes vault metadata definitions by vault id, then by definition id, to a tuple of
        /// (IsAltText, IsMandatory, IsTitle) flags.
        /// </summary>
        public class VaultMetadataDefinitionHelper
        {
            private readonly Dictionary<int, Dictionary<int, Tuple<bool, bool, bool>>> _vaultMetadataPropertyIndex;

            public VaultMetadataDefinitionHelper(IEnumerable<DbVaultMetadataDefinition> vaultMetadataDefinitions)
            {
                // GroupBy collects definitions per vault, and the inner ToDictionary throws if one
                // vault lists the same definition id twice.
                _vaultMetadataPropertyIndex =
                    vaultMetadataDefinitions
                        .GroupBy(                           // vid
                            v => v.VaultId,
                            (vid, definitions) => new       // vid + [metadataDefinitionId, Tuple(...)]
                                {
                                    VaultId = vid,
                                    DefinitionDictionary =
                                        definitions.Select(
                                            d => new
                                                 {
                                                     DefinitionId = d.MetadataDefinitionId,
                                                     Tuple = new Tuple<bool, bool, bool>(
                                                          d.IsAltText,
                                                          d.IsMandatory,
                                                          d.IsTitle
                                                     )
                                                 })
                                        .ToDictionary(t => t.DefinitionId, t => t.Tuple)
                                })
                        .ToDictionary(t => t.VaultId, t => t.DefinitionDictionary);
            }

            public bool IsAltText(int vaultId, int metadataDefinitionId)
            {
                var tuple = GetTuple(vaultId, metadataDefinitionId);
                return tuple != null && tuple.Item1;
            }

            public bool IsMandatory(int vaultId, int metadataDefinitionId)
            {
                var tuple = GetTuple(vaultId, metadataDefinitionId);
                return tuple != null && tuple.Item2;
            }

            public bool IsTitle(int vaultId, int metadataDefinitionId)
            {
                var tuple = GetTuple(vaultId, metadataDefinitionId);
                return tuple != null && tuple.Item3;
            }

            private Tuple<bool, bool, bool> GetTuple(int vaultId, int metadataDefinitionId)
            {
                // Returns null for an unknown vault or definition id; the public checks turn null
                // into false.
                if (_vaultMetadataPropertyIndex == null || !_vaultMetadataPropertyIndex.ContainsKey(vaultId))
                {
                    return null;
                }
                var dictionary = _vaultMetadataPropertyIndex[vaultId];
                if (dictionary.ContainsKey(metadataDefinitionId))
                {
                    return dictionary[metadataDefinitionId];
                }
                return null;
            }

            /// <summary>
            /// Tests presence only, regardless of the flag values.
            /// </summary>
            public bool IsDefinedInVault(int vaultId, int metadataDefinitionId)
            {
                return GetTuple(vaultId, metadataDefinitionId) != null;
            }
        }
    }
}
