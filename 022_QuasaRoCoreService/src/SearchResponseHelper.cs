/*
 * Turns a page of search index hits into the Asset objects the API returns. ProcessSearchResponse
 * copies each hit's fields, then builds its conversions from stored media JSON through ToMedia,
 * along with its metadata and categories. When the caller asks for symbols, it also collects them
 * from consent user agreements, agreements, and custom metadata definitions that carry a symbol
 * key. Within one call all assets share an agreement cache and a metadata-definition map that is
 * loaded at most once. A hit whose agreement cannot be found is queued for reindexing instead of
 * failing, and other failures are rethrown as QuasaRoException with the offending input serialized
 * as JSON.
 */
using MediaUrlUtil = QuasaRo.Core.Util.MediaUrlUtil;
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Html;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Common.Serialization;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Search;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Lib;
using QuasaRo.Core.Telemetry;
using QuasaRo.Core.Util;
using AssetConversion = QuasaRo.Common.Data.AssetConversion;
using AssetMetadata = QuasaRo.Common.Data.AssetMetadata;
using Media = QuasaRo.Common.Data.Media;
using QuasaRo.Core.Service.Util;

namespace QuasaRo.Core.Service
{
    /// <summary>
    /// Each instance is bound to one search request; that request's DisableHtml flag decides
    /// whether media display information is rendered.
    /// </summary>
    internal class SearchResponseHelper
    {
        private readonly IInnerMediaContentService _mediaContentService;
        private readonly IAgreementRepository _agreementRepository;
        private readonly IInnerMetadataDefinitionService _metadataDefinitionService;
        private readonly ISearchService _searchService;
        private readonly AssetsSearchRequest _assetSearchRequest;
        private readonly IApplicationInstanceCache _applicationInstanceCache;
        /// <summary>
        /// Relative root against which every conversion path is resolved when media URLs are built.
        /// </summary>
        private static readonly Uri ContentUri = new Uri("/", UriKind.Relative);

        /// <summary>
        /// Every dependency is required, so a null argument throws at construction rather than
        /// partway through processing.
        /// </summary>
        public SearchResponseHelper(IInnerMediaContentService mediaContentService, IAgreementRepository agreementRepository, IInnerMetadataDefinitionService metadataDefinitionService, ISearchService searchService, AssetsSearchRequest assetSearchRequest, IApplicationInstanceCache applicationInstanceCache) {
            _mediaContentService = mediaContentService ?? throw new ArgumentNullException(nameof(mediaContentService));
            _agreementRepository = agreementRepository ?? throw new ArgumentNullException( nameof(agreementRepository));
            _metadataDefinitionService = metadataDefinitionService ?? throw new ArgumentNullException( "metadataDefinitionService" );
            _searchService = searchService ?? throw new ArgumentNullException( "searchService" );
            _assetSearchRequest = assetSearchRequest ?? throw new ArgumentNullException( "assetSearchRequest" );
            _applicationInstanceCache = applicationInstanceCache ?? throw new ArgumentNullException( "applicationInstanceCache" );
        }

        public ODataResponse<Asset> ProcessSearchResponse(ODataResponse<IIndexableAsset> result, PostProcessData data) {
            // The ToList calls below run inside this using block, so the profiled span covers the
            // whole conversion.
            using (Track.ProfileDependency("ProcessSearchResponse", "SearchResponseHelper")) {
                // Agreements fetched during this call, keyed by Id, so an agreement that is found
                // is loaded only once however many assets reference it.
                var agreementDict = new Dictionary<int, DbAgreement>();
                // Loaded on the first asset that needs metadata symbols and reused for the rest of
                // the call; it stays null if no asset needs it.
                Dictionary<int, DbMetadataDefinition> metadataDefinitions = null;

                var response = new ODataResponse<Asset> {
                    Count = result.Count,
                    Facets = result.Facets
                };
                // Count and Facets are copied from the search result even when there are no hits;
                // Value is then left as initially set.
                if (result.Value == null || result.Value.Count == 0) {
                    return response;
                }

                response.Value = result.Value.Select( i => {
                    // A null hit aborts the whole response. It is thrown before the try below, so
                    // it is not wrapped as a failed asset.
                    if ( i == null ) {
                        throw new QuasaRoException( "i is null" );
                    }
                    try {
                        var asset = new Asset {
                            Id = i.Id,
                            VaultId = i.VaultId,
                            Name = i.Name,
                            ModifiedBy = i.ModifiedBy,
                            Modified = i.Modified,
                            VersionId = i.VersionId,
                            IsShared = i.IsShared,
                            IsPublished = i.IsPublished,
                            ContentType = i.ContentType,
                            CanBeDownloaded = i.CanBeDownloaded,
                            AspectRatio = i.AspectRatio,
                            SuggestionData = i.SuggestionData
                        };
                        if ( data.SelectAccess ) {
                            var vaultsForUser = data.VaultsForUser;
                            // The ?? applies when VaultsForUser is null or the lookup yields null,
                            // and access then defaults to FullControl.
                            asset.Access = vaultsForUser?[i.VaultId] ?? VaultRoles.FullControl;
                        }
                        if (i.Conversions?.Length > 0) {
                            // A conversion failure is wrapped with the serialized conversion and
                            // then wrapped again by the asset-level catch, so the exception chain
                            // shows both.
                            asset.Conversions = i.Conversions.Select(conversion => {
                                if (conversion == null) {
                                    throw new QuasaRoException("conversion is null");
                                }
                                try {
                                    var media = ToMedia(conversion);
                                    if (media != null) {
                                        // Display information is rendered against the hit's
                                        // version only when the request allows HTML.
                                        if (!_assetSearchRequest.DisableHtml) {
                                            _mediaContentService.RenderMediaDisplayInformation(media,
                                                i.VersionId,
                                                null,
                                                null );
                                        }
                                        // Media that still has no renderer id, whether after
                                        // rendering or because rendering was skipped, gets the
                                        // default renderer.
                                        if (media.RendererId == null) { 
                                            MediaRenderer.SetDefaultRenderer(media);
                                        }
                                    }


                                    // FormatId prefers the media's own format and falls back to
                                    // the index value; the other fields stay null when there is no
                                    // media.
                                    var assetConversion = new AssetConversion {
                                        FormatId = media?.MediaFormatId ?? conversion.FormatId,
                                        ContentType = media?.ContentType,
                                        Url = media?.Url,
                                        Html = media?.Html,
                                        RendererId = media?.RendererId,
                                        RendererData = media?.RendererData
                                    };
                                    // Width and Height are copied only for web media and stay
                                    // unset for every other media type.
                                    if ( media is WebMedia webMedia ) {
                                        assetConversion.Width = webMedia.Width;
                                        assetConversion.Height = webMedia.Height;
                                    }
                                    return assetConversion;
                                } catch (Exception ex) {
                                    throw new QuasaRoException("Failed to create media from conversion " + JsonConverter.Default.Serialize(conversion), ex);
                                }
                            }).ToList();
                        }
                        if (i.Metadata?.Length > 0) {
                            try {
                                // Metadata entries are copied field by field into new
                                // AssetMetadata objects.
                                asset.Metadata = i.Metadata.Select(m => new AssetMetadata {
                                    DefinitionId = m.DefinitionId,
                                    BooleanValue = m.BooleanValue,
                                    DateValue = m.DateValue,
                                    DoubleValue = m.DoubleValue,
                                    IntegerValue = m.IntegerValue,
                                    Language = m.Language,
                                    Value = m.Value
                                }).ToList();
                            } catch (Exception ex) {
                                throw new QuasaRoException("Failed to create metadata " + JsonConverter.Default.Serialize(i.Metadata), ex);
                            }
                        }
                        // Names and ids are paired by position. The longer array sets the count
                        // and the shorter side is padded with null, so names ["A","B","C"] with
                        // ids [1,2] give (1,A), (2,B), (null,C).
                        if (i.Category?.Length > 0 || i.CategoryId?.Length > 0) {
                            var amountOfCategories = Math.Max(i.Category?.Length ?? 0, i.CategoryId?.Length ?? 0);
                            asset.Categories = Enumerable.Range(0, amountOfCategories).Select(index => {
                                int? categoryId = null;
                                string categoryName = null;
                                if (i.Category != null && index < i.Category.Length) {
                                    categoryName = i.Category[index];
                                }
                                if (i.CategoryId != null && index < i.CategoryId.Length) {
                                    categoryId = i.CategoryId[index];
                                }
                                return new AssetCategory { Id = categoryId, Name = categoryName };
                            })
                            .ToList();
                        }

                        if (data.SelectSymbols) {
                            // A new helper is created for each asset, so symbols never carry over
                            // between hits; it uses the API version from OwinContextObject.
                            var symbolHelper = new CoreAssetSymbolHelper(OwinContextObject.ApiVersion);
                            if (i.ConsentUserAgreements?.Length > 0) {
                                try {
                                    // check for consentUserAgreements available for rendering
                                    foreach (var consentUserAgreement in i.ConsentUserAgreements) {
                                        // Consent agreements come from the application instance
                                        // cache rather than the agreement repository.
                                        var agreement = _applicationInstanceCache.GetConsentUserAgreement( consentUserAgreement );
                                        if (agreement == null) {
                                            // consentUserAgreement not available for rendering. Queue it for reindexing.
                                            // this asset will be indexed after the consentUserAgreement has been retrieved.
                                            _searchService.QueueIndexAssets(new[] { i.Id }, 20);
                                            continue;
                                        }
                                        symbolHelper.AddConsent(agreement);
                                    }
                                } catch ( Exception ex ) {
                                    throw new QuasaRoException( "Failed to create consentUserAgreement " +
                                        JsonConverter.Default.Serialize( i.ConsentUserAgreements ), ex );
                                }
                            }
                            if (i.AgreementId?.Length > 0) {
                                try {
                                    foreach (var agreementId in i.AgreementId) {
                                        DbAgreement agreement;
                                        // A cache hit avoids a repository call for agreements an
                                        // earlier asset in this response already loaded.
                                        if (agreementDict.ContainsKey(agreementId)) {
                                            agreement = agreementDict[agreementId];
                                        } else {
                                            agreement = _agreementRepository.GetById(agreementId);
                                            if (agreement == null) {
                                                // agreement not available for rendering. Queue it for reindexing.
                                                // this asset will be indexed after the agreement has been retrieved.
                                                _searchService.QueueIndexAssets(new[] { i.Id }, 20);
                                                continue;
                                            }
                                            // Only agreements that were found are cached, so a
                                            // missing one is fetched again, and its asset queued
                                            // again, for every asset that references it.
                                            agreementDict.Add(agreementId, agreement);
                                        }
                                        symbolHelper.AddAgreement(agreement);
                                    }
                                } catch (Exception ex) {
                                    throw new QuasaRoException("Failed to create agreements " + JsonConverter.Default.Serialize(i.AgreementId), ex);
                                }
                            }
                            
                            if (i.Metadata?.Length > 0) {
                                if (metadataDefinitions == null) {
                                    // Only custom definitions with a non-blank SymbolKey can yield
                                    // symbols, so the map holds just those, keyed by definition
                                    // id; ToDictionary throws if two share an id.
                                    var query = new MetadataQuery();
                                    query.Filter.MetadataDefinitionType = MetadataDefinitionTypes.Custom;
                                    metadataDefinitions = _metadataDefinitionService.FindDbMetadataDefinitions(new[] { query })
                                        .Where( x => !string.IsNullOrWhiteSpace( x.SymbolKey ) )
                                        .ToDictionary( x => x.MetadataDefinitionId, x => x );
                                }

                                foreach (var metadata in i.Metadata) {
                                    try {
                                        // Metadata with no value, or whose definition is not in
                                        // the map, adds no symbol.
                                        if (metadata.Value == null) {
                                            continue;
                                        }
                                        if (!metadataDefinitions.ContainsKey(metadata.DefinitionId)) {
                                            continue;
                                        }
                                        var definition = metadataDefinitions[metadata.DefinitionId];
                                        symbolHelper.AddMetadata(definition, metadata);
                                    } catch (Exception ex) {
                                        throw new QuasaRoException("Failed to create metadata symbol " + JsonConverter.Default.Serialize(metadata), ex);
                                    }
                                }
                            }
                            // Both fixed symbols are inserted at the front, video-media last. A
                            // shared video therefore lists video-media, then shared-media, then
                            // the collected symbols.
                            asset.Symbols = symbolHelper.ToAssetSymbolList();
                            if (asset.IsShared) {
                                asset.Symbols.Insert(0, new AssetSymbol { Symbol = "shared-media" });
                            }
                            if ( ContentTypeUtil.IsVideo( asset.ContentType ) ) {
                                asset.Symbols.Insert( 0, new AssetSymbol { Symbol = "video-media" } );
                            }
                        }

                        return asset;
                    } catch (Exception ex) {
                        // Any failure for a hit, including the already wrapped inner ones, becomes
                        // an asset failure that carries the whole serialized hit.
                        throw new QuasaRoException("Failed to create asset " + JsonConverter.Default.Serialize(i), ex);
                    }
                }).ToList();

                return response;
            }
        }

        /// <summary>
        /// Deserializes the conversion's stored media JSON, and the caller tests the result for
        /// WebMedia. It returns an empty Media when no JSON is stored and null for a null
        /// conversion. The Url is always rebuilt from the conversion path against ContentUri,
        /// replacing any Url from the JSON.
        /// </summary>
        private static Media ToMedia(IIndexableConversion conversion) {
            if (conversion == null) {
                return null;
            }
            var media = !String.IsNullOrWhiteSpace(conversion.MediaInformation) ?
                JsonConverter.DefaultBaseClass.Deserialize<Media>(conversion.MediaInformation) :
                new Media();
            media.Url = MediaUrlUtil.CreateUrl(ContentUri, conversion.Path, false).ToUrl();
            return media;
        }
    }
}
