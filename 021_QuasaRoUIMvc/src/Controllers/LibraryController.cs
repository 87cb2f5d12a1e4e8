/*
 * Serves the asset library UI: searching, the lightbox selection, format and media-info JSON
 * endpoints, downloads, deletion, detail panels and video text editing. A search request goes from
 * Index or Search to PerformSearchAsync. That method picks the search-engine path, which builds an
 * OData-style filter string, or the database path, which composes a client query. Both paths
 * return a LibraryModel whose items get thumbnails, symbols and move/share flags. The lightbox is
 * a list of ids in cookie-backed CommandLineParameters that several actions read and rewrite.
 * Thumbnail format ids are cached in static fields, so every controller instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using System.Web.Mvc.Html;
using QuasaRo.Client.Query;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Common.Web;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Security;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.Telemetry;
using QuasaRo.UI.Mvc.Core;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.UI.Mvc.Models;
using QuasaRo.UI.Mvc.Models.Search;
using QuasaRo.UI.Mvc.Util;
using Valnomex.CookieStorage;
using CoreAssetSymbolHelper = QuasaRo.Core.Service.Util.CoreAssetSymbolHelper;

namespace QuasaRo.UI.Mvc.Controllers
{
    /// <summary>
    /// Class LibraryController
    /// </summary>
    [MvcAuthorize]
    public class LibraryController : ControllerBase
    {
        /// <summary>
        /// Model for resolving the last download asset
        /// </summary>
        public class DownloadItemModel
        {
            /// <summary>
            /// Gets or sets the name.
            /// </summary>
            /// <value>The name.</value>
            public string Name { get; set; }
            /// <summary>
            /// Gets or sets the identifier.
            /// </summary>
            /// <value>The identifier.</value>
            public int Id { get; set; }
            /// <summary>
            /// Gets or sets the type of the content.
            /// </summary>
            /// <value>The type of the content.</value>
            public string ContentType { get; set; }
        }



        /// <summary>
        /// Format entry that GetAvailableMediaFormats returns as JSON. Id is the key used to
        /// intersect formats across media items. The copy constructor copies Id, Name and
        /// ContentType from a DownloadItemModel and leaves MediaFormatOutputType at its default.
        /// </summary>
        private class FormatItemModel
        {
            public string Name;
            public int Id;
            public string ContentType { get; set; }

            public MediaFormatOutputTypes MediaFormatOutputType { get; set; }

            public FormatItemModel(){}
            public FormatItemModel(DownloadItemModel format)
            {
                Id = format.Id;
                Name = format.Name;
                ContentType = format.ContentType;
            }
        }

        /// <summary>
        /// Backing field for the CommandLineParameters property, so the cookie value is read at
        /// most once per controller instance.
        /// </summary>
        private CommandLineParameters _clp;
        /// <summary>
        /// Static ids of the small, medium and large square thumbnail formats, shared by all
        /// requests. AssignThumbs fills them, and they stay null until the format service returns
        /// all three.
        /// </summary>
        private static int? _smallThumbFormatId;
        private static int? _mediumThumbFormatId;
        private static int? _largeThumbFormatId;
        /// <summary>
        /// The first access reads CookieStorage&lt;CommandLineParameters&gt;.Current and caches it
        /// in _clp. Later lightbox reads and writes in the same request therefore act on one
        /// object, so a rewritten LightboxItems list is what the next read sees.
        /// </summary>
        private CommandLineParameters CommandLineParameters => _clp ?? (_clp = CookieStorage<CommandLineParameters>.Current);
        /// <summary>
        /// Resolved from the object factory when the controller is constructed. It supplies the
        /// original format id used when mapping search results, and the consent user/agreement keys
        /// for consent status filters.
        /// </summary>
        private readonly IApplicationInstanceCache _applicationInstanceCache = IVObjectFactory.GetInstance<IApplicationInstanceCache>();

        /// <summary>
        /// Initializes a new instance of the <see cref="LibraryController"/> class.
        /// </summary>
        public LibraryController()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LibraryController"/> class.
        /// </summary>
        /// <param name="factory">The factory.</param>
        public LibraryController(IServiceFactory factory)
            : base(factory)
        {
        }

        /// <summary>
        /// Indexes the specified page.
        /// </summary>
        /// <param name="page">The page.</param>
        /// <returns>ActionResult.</returns>
        public async Task<ActionResult> Index(int page = 0)
        {
            // Wraps the page number in a new request with default values. This is how the MoreUrl
            // link built in Search returns here for the next page.
            return await Search(new SearchRequestData { PageNo = page });
        }

        /// <summary>
        /// Searches the specified search request data.
        /// </summary>
        /// <param name="searchRequestData">The search request data.</param>
        /// <returns>ActionResult.</returns>
        public async Task<ActionResult> Search(SearchRequestData searchRequestData)
        {
            // A request that binds to null becomes an empty request, so the page is 0 and the
            // model's default sort order applies.
            if (searchRequestData == null)
                searchRequestData = new SearchRequestData();

            // The model shares the same SearchRequestData instance, so the pre-parsing below also
            // shows up on the model.
            var model = new LibraryModel { SearchRequestData = searchRequestData };

            // Runs before either branch, so both the AJAX search and the full page see the query
            // already normalised.
            searchRequestData.PreParseSearchQuery();

            // AJAX calls receive only the photo stream partial. PerformSearchAsync builds a new
            // model that replaces the empty one created above.
            if (Request.IsAjaxRequest())
            {
                model = await PerformSearchAsync(searchRequestData);
                return PartialView("_photoStream", model);
            }
            else
            {
                // A full page load renders the shell with the user's vaults, categories,
                // collections and lightbox. No search is run on this branch.
                PopulateModelForCurrentUser(model);

                // A model holding at least a full page of items may have more. MoreUrl then points
                // at the next page; for example PageNo 2 produces a link with page=3.
                if (model.LibraryMediaItems != null && model.LibraryMediaItems.Count >= ApplicationSettings.Instance.SearchPageSize)
                {
                    ViewBag.MoreUrl = Url.Action("Index", "Library", new { page = model.SearchRequestData.PageNo + 1 });
                }

                return View("Index", model);
            }
        }

        /// <summary>
        /// Performs the search.
        /// </summary>
        /// <param name="searchRequestData">The search request data.</param>
        /// <returns>Task.</returns>
        /// <exception cref="System.ArgumentNullException">searchRequestData</exception>
        private async Task<LibraryModel> PerformSearchAsync(SearchRequestData searchRequestData)
        {
            // Both search paths read searchRequestData without null checks, so a null request is
            // rejected here.
            if (searchRequestData == null)
            {
                throw new ArgumentNullException(nameof(searchRequestData));
            }

            LibraryModel returnValue;

            // The search-engine switch decides which back end answers. Each back end returns a
            // LibraryModel carrying the same SearchRequestData.
            if (AssetService.SearchEnabled())
            {
                returnValue = await PerformSearchEngineSearchAsync(searchRequestData);
            }
            else
            {
                returnValue = PerformDatabaseSearch(searchRequestData);
            }

            return returnValue;
        }

        /// <summary>
        /// Builds a filter expression clause by clause, then sets the sort, paging and query type,
        /// and calls AssetService.SearchAsync. Each resulting asset is mapped to a LibraryMediaItem
        /// with state flags, conversions, thumbnails and move/share flags. When a consent filter
        /// matches no key, the method returns early with an empty model before any search call is
        /// made.
        /// </summary>
        private async Task<LibraryModel> PerformSearchEngineSearchAsync(SearchRequestData searchRequestData)
        {
            // The profiling scope covers filter building, the search call and result mapping.
            using (Track.ProfileDependency("PerformSearchEngineSearch", "LibraryController"))
            {
                // This base clause means filterString is never empty, so every later clause can be
                // appended with a leading " and ". For example, MediaItemId 42 gives "isOrganized
                // eq true and id eq '42'".
                var filterString = "isOrganized eq true";
                if (searchRequestData.MediaItemId != null)
                {
                    filterString += $" and id eq '{searchRequestData.MediaItemId.Value}'";
                }

                var returnValue = new LibraryModel { SearchRequestData = searchRequestData };

                // A request without a sort uses the model's DefaultSortOrder.
                var selectedSortOrder = searchRequestData.SelectedSortOrder ?? returnValue.DefaultSortOrder;

                string orderBy = null;
                // Maps the UI sort to an index field. DateAdded becomes "modified" and SearchScore
                // becomes "search.score()". Default leaves orderBy null so the engine's own
                // ordering applies. Any other value is the lower-cased enum name.
                switch (selectedSortOrder.Order)
                {
                    case LibraryModel.UiMediaItemSortOrders.DateAdded:
                        orderBy = "modified";
                        break;
                    case LibraryModel.UiMediaItemSortOrders.SearchScore:
                        orderBy = "search.score()";
                        break;
                    case LibraryModel.UiMediaItemSortOrders.Default:
                        // return in default order
                        break;
                    default:
                        orderBy = selectedSortOrder.Order.ToString().ToLower();
                        break;
                }
                // A direction is appended only when a field was chosen, for example "modified
                // desc". The Default direction appends nothing, which leaves the direction to the
                // engine.
                if (orderBy != null)
                {
                    switch (selectedSortOrder.Direction)
                    {
                        case LibraryModel.UiMediaItemSortDirections.Ascending:
                            orderBy += " asc";
                            break;
                        case LibraryModel.UiMediaItemSortDirections.Descending:
                            orderBy += " desc";
                            break;
                    }
                }

                // Builds a parenthesised OR of vault ids.
                if (searchRequestData.SelectedVaultIds != null && searchRequestData.SelectedVaultIds.Any())
                {
                    // The closing parenthesis is written after the element equal to the last id.
                    // For ids [3, 5] the result is "(vaultId eq 3 or vaultId eq 5)".
                    var lastVaultId = searchRequestData.SelectedVaultIds.Last();
                    string vaultsString = "(";

                    searchRequestData.SelectedVaultIds.ToList().ForEach(c =>
                    {
                        vaultsString += $"vaultId eq {c}";
                        if (lastVaultId == c)
                            vaultsString += ")";
                        else
                            vaultsString += " or ";
                    });
                    // filterString always holds the base clause here, so the " and " branch is the
                    // one taken.
                    filterString += !string.IsNullOrWhiteSpace(filterString) ? " and " + vaultsString : vaultsString;
                }

                // Collections and agreements each become a single any() lambda with the ids ORed
                // inside it, via AddFilterFromArray.
                AddFilterFromArray(searchRequestData.SelectedCollectionIds, "collectionId", ref filterString);
                AddFilterFromArray(searchRequestData.SelectedAgreementIds, "agreementId", ref filterString);

                // Distinct consent user ids become one any() clause each, and the clauses are
                // ORed. For example [7, 7, 9] gives "(consentUserAgreements/any(c: c/consentUserId
                // eq 7) or consentUserAgreements/any(c: c/consentUserId eq 9))".
                if (searchRequestData.SelectedConsentUserIds != null && searchRequestData.SelectedConsentUserIds.Any())
                {
                    var consentUserFilters = searchRequestData.SelectedConsentUserIds.Distinct().Select(
                        consentUserId => $"consentUserAgreements/any(c: c/consentUserId eq {consentUserId})").ToList();
                    filterString += $" and ({string.Join(" or ", consentUserFilters)})";
                }

                // The nullable flag value compared with 0 is false when it is null, so the consent
                // filter applies only when at least one flag is set.
                if (searchRequestData.FilterConsentStatus > 0)
                {
                    // When the WithoutConsent bit is set it wins: all other bits are ignored, and
                    // only items with no consent agreements match.
                    if ((searchRequestData.FilterConsentStatus & ConsentUserAgreementStatusFilterFlag.WithoutConsent) == ConsentUserAgreementStatusFilterFlag.WithoutConsent)
                    {
                        filterString += $" and not consentUserAgreements/any()";
                    }
                    else
                    {
                        // Otherwise the cache returns every consent user/agreement pair whose
                        // status matches any of the set flags.
                        var keys =
                            _applicationInstanceCache.GetConsentUserAgreementsByAnyFilter(
                                searchRequestData.FilterConsentStatus.Value).Cast<IConsentUserAgreementKey>().ToList();


                        // With no matching pairs nothing can match, so the empty model is returned
                        // without a search call. TotalCount and the item list are left unset.
                        if (keys.Count == 0)
                        {
                            return returnValue;
                        }

                        // Each pair is one any() whose two conditions must hold on the same
                        // agreement element. The pairs are then ORed together.
                        var filters = keys.Select(key => $"consentUserAgreements/any(c: c/consentUserId eq {key.ConsentUserId} and c/consentAgreementId eq {key.ConsentAgreementId})");
                        filterString += $" and ({string.Join(" or ", filters)})";
                    }
                }

                // With ExactMatch, includeAll produces one any() per category joined by "and", so
                // every selected category is required. Without it, any one of them matches.
                AddFilterFromArray(searchRequestData.SelectedCategoryIds, "categoryId", ref filterString, searchRequestData.ExactMatch);

                // Each group name is parsed case-insensitively into MediaTypeGroup. An unknown
                // name makes Enum.Parse throw, and the request fails.
                if (searchRequestData.SelectedMediaTypeGroups != null && searchRequestData.SelectedMediaTypeGroups.Any())
                {
                    var identifierQueries = new List<string>();
                    foreach (var selectedMediaGroupId in searchRequestData.SelectedMediaTypeGroups)
                    {
                        var mediaTypeGroup = (MediaTypeGroup)Enum.Parse(typeof(MediaTypeGroup), selectedMediaGroupId, true);
                        
                        // Other has no prefix of its own. It is expressed as "does not match the
                        // contentType prefix of every non-Other group", with those negations
                        // joined by "and".
                        if (mediaTypeGroup.Equals(MediaTypeGroup.Other))
                        {
                            var orQuery = new List<string>();
                            foreach (var notOtherMediaTypeGroup in SearchUtil.GetNonOtherMediaTypeGroups())
                            {
                                var contentTypeIdentifier = notOtherMediaTypeGroup.GetAttribute<MediaTypeGroupIdentifierAttribute>().StartsWithString;
                                orQuery.Add($"not search.ismatch('{contentTypeIdentifier}', 'contentType')");
                            }
                            identifierQueries.Add($"({string.Join(" and ", orQuery)})");
                        }
                        else
                        {
                            // A regular group matches its attribute's StartsWithString against the
                            // contentType field.
                            var contentTypeIdentifier = mediaTypeGroup.GetAttribute<MediaTypeGroupIdentifierAttribute>().StartsWithString;
                            identifierQueries.Add($"search.ismatch('{contentTypeIdentifier}', 'contentType')");
                        }
                    }

                    // Selected media type groups are ORed, and the whole group is ANDed onto the
                    // filter.
                    filterString += $" and ({string.Join(" or ", identifierQueries)})";
                }

                // Each size group matches when the width lies within [MinSize, MaxSize] or the
                // height does. Each bound is written as its own any() over metadata with that
                // definition id.
                if (searchRequestData.SelectedMediaSizeGroups != null && searchRequestData.SelectedMediaSizeGroups.Any())
                {
                    var identifierQueries = new List<string>();
                    foreach (var selectedMediaSizeGroupId in searchRequestData.SelectedMediaSizeGroups)
                    {
                        var mediaTypeGroup = (MediaSizeGroup)Enum.Parse(typeof(MediaSizeGroup), selectedMediaSizeGroupId, true);
                        var mediaTypeGroupIdentifier = mediaTypeGroup.GetAttribute<MediaSizeGroupIdentifierAttribute>();

                        // The metadata definition cache supplies the definition ids for the width
                        // and height fields used in the size clauses.
                        var metadataDefinitionCache = IVObjectFactory.GetInstance<QuasaRo.Core.Util.IMetadataDefinitionCache>();
                        // Example: a group with MinSize 100 and MaxSize 500 and a width definition
                        // id of 12 produces "(metadata/any(m: m/definitionId eq 12 and
                        // m/integerValue ge 100) and metadata/any(m: m/definitionId eq 12 and
                        // m/integerValue le 500))". That clause is ORed with the same clause for
                        // height.
                        identifierQueries.Add($"({string.Format("(metadata/any(m: m/definitionId eq {0} and m/integerValue ge {1}) and metadata/any(m: m/definitionId eq {2} and m/integerValue le {3}))", metadataDefinitionCache.Width.MetadataDefinitionId, mediaTypeGroupIdentifier.MinSize, metadataDefinitionCache.Width.MetadataDefinitionId, mediaTypeGroupIdentifier.MaxSize)}" +
                                              $" or {string.Format("(metadata/any(m: m/definitionId eq {0} and m/integerValue ge {1}) and metadata/any(m: m/definitionId eq {2} and m/integerValue le {3})))", metadataDefinitionCache.Height.MetadataDefinitionId, mediaTypeGroupIdentifier.MinSize, metadataDefinitionCache.Height.MetadataDefinitionId, mediaTypeGroupIdentifier.MaxSize)}");
                    }
                    filterString += $" and ({string.Join(" or ", identifierQueries)})";
                }

                // Each orientation maps to an aspect ratio range, with the lower bound exclusive
                // (gt) and the upper bound inclusive (le).
                if (searchRequestData.SelectedMediaOrientations != null && searchRequestData.SelectedMediaOrientations.Any())
                {
                    var aspectRatioQueries = new List<string>();

                    foreach (var selectedMediaOrientationId in searchRequestData.SelectedMediaOrientations)
                    {
                        var orientation = (MediaOrientation)Enum.Parse(typeof(MediaOrientation), selectedMediaOrientationId, true);
                        var aspectRatio = orientation.GetAttribute<MediaOrientationIdentifierAttribute>();
                        // The invariant culture keeps the decimal point a dot, for example 1.5,
                        // whatever the request culture is.
                        aspectRatioQueries.Add($"(aspectRatio gt {aspectRatio.MinAspectRatio.ToString(CultureInfo.InvariantCulture)} and aspectRatio le {aspectRatio.MaxAspectRatio.ToString(CultureInfo.InvariantCulture)})");
                    }
                    // Orientation ranges are ORed, and the group is ANDed onto the filter.
                    filterString += $" and ({string.Join(" or ", aspectRatioQueries)})";
                }

                // Each selection is a string of the form key, KeyValue separator, value. The key
                // is a metadata definition id, or one of the pseudo ids -1 and -2 handled below.
                if (searchRequestData.SelectedMediaMetadata != null && searchRequestData.SelectedMediaMetadata.Any())
                {
                    var metadataOptions = SearchUtil.GetMetadataSearchOptions();
                    var metadataFilters = new List<string>();

                    foreach (var selectedMediaMetadata in searchRequestData.SelectedMediaMetadata)
                    {
                        // RemoveEmptyEntries drops empty parts. A selection with only a key
                        // therefore yields one element, and its value is treated as empty.
                        var values = selectedMediaMetadata.Split(new[] { SearchUtil.GetMetadataOptionSplitValue(MetadataOptionSplits.KeyValue) }, StringSplitOptions.RemoveEmptyEntries);
                        if (values != null && values.Length > 0)
                        {
                            var key = values[0];

                            int metadataDefinitionId;
                            // Keys that are not integers are skipped, and so are ids missing from
                            // the metadata search options. Neither adds a clause.
                            if (int.TryParse(key, out metadataDefinitionId) == true)
                            {
                                var metadataMetadataOption =
                                    metadataOptions.FirstOrDefault(x => x.MetadataDefinitionId.Equals(metadataDefinitionId));
                                if (metadataMetadataOption != null)
                                {
                                    string value = "";
                                    if (values.Length > 1)
                                    {
                                        value = values[1];
                                    }

                                    // A value containing the RangeValue separator is a range.
                                    // Splitting with None keeps an empty side, so "" before the
                                    // separator means no lower bound and "" after it means no
                                    // upper bound.
                                    if (value.Contains(SearchUtil.GetMetadataOptionSplitValue(MetadataOptionSplits.RangeValue)))
                                    {
                                        var rangeValue = value.Split(new[] { SearchUtil.GetMetadataOptionSplitValue(MetadataOptionSplits.RangeValue) }, StringSplitOptions.None);

                                        // Only the first two parts are read. A value with more
                                        // separators ignores the rest.
                                        var startValue = rangeValue[0];
                                        var endValue = rangeValue[1];

                                        // Definition id -2 filters the item's modified field
                                        // instead of metadata. The end date has one day added and
                                        // uses "lt", so the whole end day is included. A missing
                                        // bound falls back to DateTime.MinValue or
                                        // DateTime.MaxValue.
                                        if (metadataDefinitionId == -2)
                                        {
                                            metadataFilters.Add(
                                                $"modified ge {(!string.IsNullOrEmpty(startValue) ? DateTime.Parse(startValue).ToString("yyyy-MM-dd") : DateTime.MinValue.ToString("yyyy-MM-dd"))}" +
                                                $" and modified lt {(!string.IsNullOrEmpty(endValue) ? DateTime.Parse(endValue).AddDays(1).ToString("yyyy-MM-dd") : DateTime.MaxValue.ToString("yyyy-MM-dd"))}");
                                        }
                                        else if (metadataMetadataOption.MetadataType.Equals(MetadataTypes.Integer))
                                        {
                                            // Integer bounds are parsed as long with the invariant
                                            // culture and written back the same way. An empty side
                                            // falls back to int.MinValue or int.MaxValue.
                                            // Unparseable text throws.
                                            metadataFilters.Add(
                                                $"metadata/any(m: m/definitionId eq {key} and m/integerValue ge {(!string.IsNullOrEmpty(startValue) ? long.Parse(startValue, NumberStyles.Integer, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) : int.MinValue.ToString())}" +
                                                $" and m/integerValue le {(!string.IsNullOrEmpty(endValue) ? long.Parse(endValue, NumberStyles.Integer, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) : int.MaxValue.ToString())})");
                                        }
                                        else if (metadataMetadataOption.MetadataType.Equals(MetadataTypes.Decimal))
                                        {
                                            // Decimal bounds use the "R" round-trip format, so the
                                            // value parsed from the request is written without
                                            // losing digits.
                                            metadataFilters.Add(
                                                $"metadata/any(m: m/definitionId eq {key} and m/doubleValue ge {(!string.IsNullOrEmpty(startValue) ? double.Parse(startValue, NumberStyles.Float, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture) : double.MinValue.ToString("R", CultureInfo.InvariantCulture))}" +
                                                $" and m/doubleValue le {(!string.IsNullOrEmpty(endValue) ? double.Parse(endValue, NumberStyles.Float, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture) : double.MaxValue.ToString("R", CultureInfo.InvariantCulture))})");
                                        }
                                        else if (metadataMetadataOption.MetadataType.Equals(MetadataTypes.DateTime))
                                        {
                                            // Date metadata uses the same inclusive-end-day rule
                                            // as the -2 case, applied to m/dateValue.
                                            metadataFilters.Add(
                                                $"metadata/any(m: m/definitionId eq {key} and m/dateValue ge {(!string.IsNullOrEmpty(startValue) ? DateTime.Parse(startValue).ToString("yyyy-MM-dd") : DateTime.MinValue.ToString("yyyy-MM-dd"))}" +
                                                $" and m/dateValue lt {(!string.IsNullOrEmpty(endValue) ? DateTime.Parse(endValue).AddDays(1).ToString("yyyy-MM-dd") : DateTime.MaxValue.ToString("yyyy-MM-dd"))})");
                                        }
                                    }
                                    else if (metadataDefinitionId == -1)
                                    { 
                                        // Definition id -1 filters modifiedByNormalized by an
                                        // exact match on the lower-cased value. Single quotes are
                                        // doubled, as OData string literals require, so a value
                                        // such as O'Neil stays one literal.
                                        metadataFilters.Add($"modifiedByNormalized eq '{value.ToLower().Replace("'", "''")}'");
                                    }
                                    else
                                    {
                                        // bool.Parse accepts only "true" or "false" in any casing.
                                        // Anything else, including an empty value, throws.
                                        if (metadataMetadataOption.MetadataType.Equals(MetadataTypes.Boolean))
                                        {
                                            metadataFilters.Add(
                                                $"metadata/any(m: m/definitionId eq {key} and m/booleanValue eq {(bool.Parse(value) ? "true" : "false")})");
                                        }
                                        else
                                        {
                                            // An empty value matches items that have no entry for
                                            // this definition, or whose entry has an empty
                                            // normalized value.
                                            if (string.IsNullOrEmpty(value))
                                            {
                                                metadataFilters.Add($"metadata/all(m: m/definitionId ne {key} or (m/definitionId eq {key} and m/normalizedValue eq ''))");
                                            }
                                            else
                                            {
                                                // Otherwise the match is exact on the lower-cased
                                                // normalized value, with quotes doubled as above.
                                                metadataFilters.Add($"metadata/any(m: m/definitionId eq {key} and m/normalizedValue eq '{value.ToLower().Replace("'", "''")}')");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Metadata clauses are joined with "and", so every selection must hold.
                    // Skipped selections add nothing, but an all-skipped set still appends "and
                    // ()".
                    filterString += $" and ({string.Join(" and ", metadataFilters)})";
                }

                if (searchRequestData.FilterIsPublished != null)
                {
                    // Filters on the published flag only when the request sets it. Null means no
                    // filter.
                    filterString += $" and isPublished eq {(searchRequestData.FilterIsPublished.Value ? "true" : "false")}";
                }

                // The fetch size is one page, or page size times RequestedPages; for example 50 ×
                // 3 = 150. The skip is always PageNo × page size.
                var amountToFetch = ApplicationSettings.Instance.SearchPageSize;
                if (searchRequestData.RequestedPages > 0)
                {
                    amountToFetch = ApplicationSettings.Instance.SearchPageSize * searchRequestData.RequestedPages;
                }

                // A case-insensitive "lucene:" or "simple:" prefix selects that query syntax and
                // is stripped from SearchQuery. A quoted phrase longer than two characters uses
                // Simple and keeps its quotes. Anything else is a wildcard query.
                AssetSearchQueryTypes searchQueryType = AssetSearchQueryTypes.Wildcard;
                if (searchRequestData.SearchQuery?.ToLower().StartsWith("lucene:") == true)
                {
                    searchQueryType = AssetSearchQueryTypes.Lucene;
                    // This changes the request object itself, so the model returned to the view
                    // also carries the query without its prefix.
                    searchRequestData.SearchQuery = searchRequestData.SearchQuery.Substring("LUCENE:".Length);
                }
                else if (searchRequestData.SearchQuery?.ToLower().StartsWith("simple:") == true)
                {
                    searchQueryType = AssetSearchQueryTypes.Simple;
                    searchRequestData.SearchQuery = searchRequestData.SearchQuery.Substring("SIMPLE:".Length);
                }
                else if (searchRequestData.SearchQuery?.Length > 2
                         && searchRequestData.SearchQuery.StartsWith("\"")
                         && searchRequestData.SearchQuery.EndsWith("\"")
                    )
                {
                    searchQueryType = AssetSearchQueryTypes.Simple;
                }

                // Count = true asks for a total count. The contentType facet is requested only
                // when media type groups are not static, and fills ContentTypeFacet below.
                var searchResult = await AssetService.SearchAsync(new AssetsSearchRequest
                {
                    Search = searchRequestData.SearchQuery,
                    QueryType = searchQueryType,
                    Count = true,
                    Filter = filterString,
                    OrderBy = orderBy,
                    Skip = searchRequestData.PageNo * ApplicationSettings.Instance.SearchPageSize,
                    Top = amountToFetch + 1,
                    DisableHtml = true,
                    Facet = SearchUtil.ShouldUseStaticMediaTypeGroups ? null : new[] { "contentType" }
                });
                // No hits returns the model with TotalCount and LibraryMediaItems unset.
                if (searchResult.Value == null || searchResult.Value.Count == 0)
                    return returnValue;


                // A missing count from the service is treated as 0.
                returnValue.TotalCount = searchResult.Count ?? 0;

                // The contentType facet buckets are copied only when the service returned them.
                if (searchResult.Facets != null && searchResult.Facets.TryGetValue("contentType", out var facets))
                {
                    returnValue.ContentTypeFacet = facets;
                }

                // Each asset is mapped by a local function that mirrors MapAssetToLibraryItem:
                // flags, original and other conversions, symbols, access and thumbnails.
                returnValue.LibraryMediaItems = searchResult.Value.Select(a =>
                {
                    LibraryMediaItem RetriveMediaItem()
                    {
                        // The shared and published booleans are ORed into one AssetStates flag
                        // value.
                        var state = AssetStates.None;
                        if (a.IsShared) state = state | AssetStates.MediaShared;
                        if (a.IsPublished) state = state | AssetStates.MediaPublished;



                        // SingleOrDefault throws if more than one conversion carries the original
                        // format id.
                        var originalConversion = a.Conversions?.Where(c => c.FormatId == _applicationInstanceCache.OriginalFormat.Id).SingleOrDefault();
                        // Null conversions are dropped before conversion to images. This list is
                        // what the thumbnail matching searches.
                        var conversions = a.Conversions?.Where(c => c != null).Select(c => c.ToImage()).ToList();

                        var item = new LibraryMediaItem
                        {
                            Id = a.Id,
                            Name = a.Name,
                            VersionId = a.VersionId,
                            CurrentVersionId = a.VersionId,
                            ContentType = a.ContentType,
                            State = state,
                            OriginalMedia = originalConversion?.ToMedia(),
                            MediaConversions = a.Conversions?.Select(c => (Media)c.ToImage()).ToList(),
                            VaultId = a.VaultId,
                            CanBeDownloaded = a.CanBeDownloaded,
                            AssetSymbols = a.Symbols,
                            Access = a.Access ?? VaultRoles.View
                        };

                        // Thumbnails come from the same image list. When it is empty or null they
                        // stay unset.
                        AssignThumbs(item, conversions);

                        return item;
                    }
                    return RetriveMediaItem();
                })
                    .ToList();

                // The vault lookup runs only when the count is positive. It loads the vaults where
                // the user can at least contribute.
                if ((searchResult.Count ?? 0) > 0)
                {
                    var visibleVaults = this.Client.Query<Vault>().Include(v => v.CurrentUserRole).Where(v => v.CurrentUserRole >= VaultRoles.Contribute).ToList();

                    foreach (var libraryItem in returnValue.LibraryMediaItems)
                    {
                        // Moving needs more than one contribute vault and contribute access on the
                        // item itself. Sharing follows the download permission, with null treated
                        // as false.
                        libraryItem.CanBeMoved = visibleVaults.Count > 1 && libraryItem.Access >= VaultRoles.Contribute;
                        libraryItem.CanBeShared = libraryItem.CanBeDownloaded ?? false;
                    }
                }

                return returnValue;
            }
        }

        /// <summary>
        /// Fills the three thumbnail slots. An image in the matching square format is used first;
        /// otherwise the image with the closest width is used. The format ids are cached statically
        /// after the first successful lookup.
        /// </summary>
        private void AssignThumbs(LibraryMediaItem libraryMediaItem, List<Image> images)
        {
            // Without images there is nothing to choose from, so the thumbnail slots stay null.
            if (images == null || images.Count == 0)
            {
                return;
            }
            // If any of the three ids is missing, all three are looked up again. This allows a
            // retry on later calls until the formats exist.
            if (_smallThumbFormatId == null || _mediumThumbFormatId == null || _largeThumbFormatId == null)
            {
                _smallThumbFormatId = MediaFormatService.GetIndexedFormat(IndexFormat.Square35)?.Id;
                _mediumThumbFormatId = MediaFormatService.GetIndexedFormat(IndexFormat.Square50)?.Id;
                _largeThumbFormatId = MediaFormatService.GetIndexedFormat(IndexFormat.Square75)?.Id;
            }

            // When the indexed formats are still unavailable, the method only logs a warning and
            // leaves the thumbnails unset.
            if (_smallThumbFormatId == null || _mediumThumbFormatId == null || _largeThumbFormatId == null)
            {
                Log.Warn("Indexed formats is not yet set");
                return;
            }

            // SingleOrDefault throws if two images share the same format id.
            libraryMediaItem.ThumbnailSmall = images.SingleOrDefault(i => i.MediaFormatId == _smallThumbFormatId.Value);
            libraryMediaItem.ThumbnailMedium = images.SingleOrDefault(i => i.MediaFormatId == _mediumThumbFormatId.Value);
            libraryMediaItem.ThumbnailLarge = images.SingleOrDefault(i => i.MediaFormatId == _largeThumbFormatId.Value);

            // Each empty slot falls back to the image whose width is nearest that slot's target
            // width.
            if (libraryMediaItem.ThumbnailSmall == null)
                libraryMediaItem.ThumbnailSmall = FindClosestThumb(images, IndexFormatUtil.SmallThumbWidth);
            if (libraryMediaItem.ThumbnailMedium == null)
                libraryMediaItem.ThumbnailMedium = FindClosestThumb(images, IndexFormatUtil.MediumThumbWidth);
            if (libraryMediaItem.ThumbnailLarge == null)
                libraryMediaItem.ThumbnailLarge = FindClosestThumb(images, IndexFormatUtil.LargeThumbWidth);
        }

        /// <summary>
        /// Linear scan for the image with the smallest absolute difference between its width and
        /// thumbnailWidth. Ties go to the later image, because only a strictly larger difference is
        /// skipped. For widths [40, 60] and target 50, both differ by 10 and the image of width 60
        /// is returned.
        /// </summary>
        private Thumbnail FindClosestThumb(List<Common.Data.Image> images, int thumbnailWidth)
        {
            // An empty list yields null.
            if (images.Count == 0)
                return null;

            var lowestDifferenceImage = images[0];
            var difference = Math.Abs(images[0].Width - thumbnailWidth);

            for (var i = 1; i < images.Count; i++)
            {
                var image = images[i];
                var currentDifference = Math.Abs(image.Width - thumbnailWidth);
                if (difference < currentDifference) continue;

                lowestDifferenceImage = image;
                difference = currentDifference;
            }

            return lowestDifferenceImage;
        }


        /// <summary>
        /// Adds the filter from array.
        /// </summary>
        /// <param name="values">The values.</param>
        /// <param name="paramName">Name of the parameter.</param>
        /// <param name="filterString">The filter string.</param>
        /// <param name="includeAll">if set to <c>true</c> [include all].</param>
        private static void AddFilterFromArray(int[] values, string paramName, ref string filterString, bool includeAll = false)
        {
            // A null or empty array adds nothing to the filter.
            if (values == null || !values.Any()) return;

            // Example for values [1, 2] and paramName "categoryId": by default the result is
            // "categoryId/any(v: v eq 1 or v eq 2)". With includeAll the join closes each lambda
            // and opens a new one, giving "categoryId/any(v: v eq 1) and categoryId/any(v: v eq
            // 2)".
            var start = paramName + "/any(v: ";

            var join = " or ";

            if (includeAll)
                join = ") and " + start;


            var selectedcategories =
                start + string.Join(
                    join,
                    values.Select(v => string.Format("v eq {0}", v))) + ")";

            // A leading " and " is added only when a filter already exists, so the clause can also
            // start an empty filter.
            filterString += !string.IsNullOrWhiteSpace(filterString) ? " and " + selectedcategories : selectedcategories;
        }

        /// <summary>
        /// Performs the database search.
        /// </summary>
        /// <param name="searchRequestData">The search request data.</param>
        /// <returns>LibraryModel.</returns>
        private LibraryModel PerformDatabaseSearch(SearchRequestData searchRequestData)
        {
            // Builds the same search as a client query. Several filters are narrower than on the
            // engine path: only the first agreement id and the first consent user id are used, and
            // categories must all match. The lightbox selection state is applied to the results.
            // TotalCount is not set on this path.
            var returnValue = new LibraryModel { SearchRequestData = searchRequestData };
            // Definitions with a symbol key are loaded so their metadata values can be included
            // and turned into asset symbols below.
            var mediaIdentity = Client.Query<MetadataDefinition>().Where(x => x.HasSymbolKey()).ToList();
            var query = Client.Query<LibraryMediaItem>();

            if (searchRequestData.MediaItemId != null)
            {
                query = query.Where(m => m.Id == searchRequestData.MediaItemId.Value);
            }

            if (!string.IsNullOrWhiteSpace(searchRequestData.SearchQuery))
            {
                // Free text goes through the query's SearchFor extension only when it is not
                // blank.
                query = query.SearchFor(searchRequestData.SearchQuery);
            }

            query = query
                .Include(x => x.CanBeDownloaded)
                .Include(x => x.Access)
                .Include(x => x.Agreements)
                .Include(x => x.Categories);

            // Adds one metadata Include per symbol-key definition. For three such definitions the
            // query gets three filtered Includes.
            query = mediaIdentity.Aggregate(query, (current, metadataDefinition) =>
                current.Include(m => m.Metadata.Where(md => md.MetadataDefinitionId == metadataDefinition.Id)));
            


            // The vault filter is skipped when the selection contains the AllVaults id.
            if (searchRequestData.SelectedVaultIds != null && !searchRequestData.SelectedVaultIds.Contains(LibraryModel.AllVaults.Id))
                query = query.Where(x => searchRequestData.SelectedVaultIds.Contains(x.VaultId));

            if (searchRequestData.SelectedCollectionIds != null)
                query = query.InCollection(searchRequestData.SelectedCollectionIds);

            // ContainsAll requires every selected category on the item.
            if (searchRequestData.SelectedCategoryIds != null)
                query = query.Where(x => x.Categories.ContainsAll(searchRequestData.SelectedCategoryIds));

            // Only the first selected agreement id filters the query, and the same holds for
            // consent users.
            if (searchRequestData.SelectedAgreementIds != null)
                query = query.InAgreement(searchRequestData.SelectedAgreementIds.FirstOrDefault());

            if (searchRequestData.SelectedConsentUserIds != null)
            {
                query = query.InConsentUser(searchRequestData.SelectedConsentUserIds.FirstOrDefault());
            }

            // Same consent rule as the engine path: WithoutConsent takes priority. If no matching
            // key exists, the empty model is returned before the query runs.
            if (searchRequestData.FilterConsentStatus > 0)
            {
                if ((searchRequestData.FilterConsentStatus & ConsentUserAgreementStatusFilterFlag.WithoutConsent) == ConsentUserAgreementStatusFilterFlag.WithoutConsent)
                {
                    query = query.WithConsentUserAgreement(false);
                }
                else
                {
                    var keys =
                        _applicationInstanceCache.GetConsentUserAgreementsByAnyFilter(
                            searchRequestData.FilterConsentStatus.Value).Cast<IConsentUserAgreementKey>().ToArray();


                    if (keys.Length == 0)
                    {
                        return returnValue;
                    }

                    query = query.InConsentUserAgreement(keys);
                }
            }

            if (searchRequestData.FilterIsPublished != null)
            {
                query = query.IsPublished(searchRequestData.FilterIsPublished.Value);
            }

            // The chosen sort order object is changed in place when its direction is Default.
            var sortOrder = searchRequestData.SelectedSortOrder ?? returnValue.DefaultSortOrder;

            // DateAdded defaults to descending and Name to ascending. Any other order, including
            // SearchScore, adds no ordering here.
            switch (sortOrder.Order)
            {
                case LibraryModel.UiMediaItemSortOrders.DateAdded:
                    if (sortOrder.Direction == LibraryModel.UiMediaItemSortDirections.Default)
                    {
                        sortOrder.Direction = LibraryModel.UiMediaItemSortDirections.Descending;
                    }
                    if (sortOrder.Direction == LibraryModel.UiMediaItemSortDirections.Ascending)
                    {
                        query = query.OrderBy(x => x.DateAdded);
                    }
                    else
                    {
                        query = query.OrderByDescending(x => x.DateAdded);
                    }
                    break;
                case LibraryModel.UiMediaItemSortOrders.Name:
                    if (sortOrder.Direction == LibraryModel.UiMediaItemSortDirections.Default)
                    {
                        sortOrder.Direction = LibraryModel.UiMediaItemSortDirections.Ascending;
                    }
                    if (sortOrder.Direction == LibraryModel.UiMediaItemSortDirections.Descending)
                    {
                        query = query.OrderByDescending(x => x.Name);
                    }
                    else
                    {
                        query = query.OrderBy(x => x.Name);
                    }
                    break;
            }

            // Same paging as the engine path: skip PageNo pages and take the requested amount plus
            // one.
            var amountToFetch = ApplicationSettings.Instance.SearchPageSize;
            if (searchRequestData.RequestedPages > 0)
            {
                amountToFetch = ApplicationSettings.Instance.SearchPageSize * searchRequestData.RequestedPages;
            }
            query = query
                .Skip(searchRequestData.PageNo * ApplicationSettings.Instance.SearchPageSize)
                .Take(amountToFetch + 1);

            // The query runs here, and every earlier Where and Include is part of that single
            // call.
            var mi = query.ToList();


            // Only the number of contribute vaults is needed, to decide whether items can be
            // moved.
            var visibleVaults = Client.Query<Vault>().Include(v => v.CurrentUserRole).Where(v => v.CurrentUserRole >= VaultRoles.Contribute).ToList().Count;

            if (mi.Count > 0)
            {
                foreach (var libraryItem in mi)
                {
                    // Marks items already in the cookie-stored lightbox, so the stream can show
                    // them as selected.
                    libraryItem.IsSelected = CommandLineParameters.LightboxItems.Any(selectedItem => selectedItem == libraryItem.Id);
                    libraryItem.CanBeMoved = visibleVaults > 1 && libraryItem.Access >= VaultRoles.Contribute;
                    libraryItem.CanBeShared = libraryItem.CanBeDownloaded.GetValueOrDefault();

                    // Each item gets a fresh helper that collects its metadata, agreements and
                    // consents into one symbol list.
                    var coreAssetHelper =
                        new CoreAssetSymbolHelper(ApiVersion.V1);

                    if (libraryItem.Metadata != null && libraryItem.Metadata.Count > 0)
                    {
                        // Metadata counts as a symbol only when it has a symbol key and a non-null
                        // value. A boolean counts only when it is true.
                        var definedMetadata =
                            libraryItem.Metadata.Where(
                            m => !string.IsNullOrWhiteSpace(m.SymbolKey) && m.Value != null && ((!(m.Value is bool)) || ((bool)m.Value)));

                        foreach (var metadata in definedMetadata)
                        {
                            coreAssetHelper.AddMetadata(metadata);
                        }

                    }
                    foreach (var agreement in libraryItem.Agreements)
                    {
                        coreAssetHelper.AddAgreement(agreement);
                    }
                    if(libraryItem.ConsentUserAgreements != null && libraryItem.ConsentUserAgreements.Count > 0)
                    {
                        foreach (var consentData in libraryItem.ConsentUserAgreements)
                        {
                            coreAssetHelper.AddConsent(consentData);
                        }
                    }

                    // Inserting at index 0 puts the later insert first. An item that is both
                    // shared and video lists "video-media" before "shared-media".
                    libraryItem.AssetSymbols = coreAssetHelper.ToAssetSymbolList();

                    if ((libraryItem.State & AssetStates.MediaShared) == AssetStates.MediaShared)
                        libraryItem.AssetSymbols.Insert(0, new AssetSymbol { Symbol = "shared-media" });

                    if (libraryItem.IsVideo)
                        libraryItem.AssetSymbols.Insert(0, new AssetSymbol { Symbol = "video-media" });
                }

                // Items are assigned only when the query returned some. Otherwise the model keeps
                // its default list.
                returnValue.LibraryMediaItems = mi;
            }

            return returnValue;
        }

        /// <summary>
        /// Gets the media item information.
        /// </summary>
        /// <param name="mediaItemId">The identifier.</param>
        /// <returns>ActionResult.</returns>
        public ActionResult GetMediaItemInformation(int mediaItemId, int mediaFormatId)
        {
            // The current thread culture name is passed as the language, so localized metadata is
            // returned in the request's culture.
            string language = Thread.CurrentThread.CurrentCulture.Name;
             
            // Requests the chosen format plus a thumbnail resized to width 400.
            var formats = new List<MediaFormatBase>
            {
                new MediaFormatBase() {Id = mediaFormatId},
                new ThumbnailFormat() { Effects = {new ResizeEffect() {Width = 400}}}
            };

            var mq = new MediaItemQuery();
            mq.Filter.Id.Add(mediaItemId);
            
            mq.Populate.MediaFormats = formats;

            // Alt text and title metadata are added only when not already present, so each appears
            // once in the populate list.
            if (!mq.Populate.Metadata.Any(m => m.Filter.IsAltText == true))
            {
                mq.Populate.Metadata.Add(new MetadataQuery() { Filter = { IsAltText = true } });
            }
            if (!mq.Populate.Metadata.Any(m => m.Filter.IsTitle == true))
            {
                mq.Populate.Metadata.Add(new MetadataQuery() { Filter = { IsTitle = true } });
            }
            mq.Populate.Language = language;

            var mediaItem = MediaService.Find(mq).FirstOrDefault();
            if (mediaItem == null)
            {
                // An unknown id raises an exception instead of returning an empty JSON result.
                throw new ApplicationException($"No media item with id {mediaItemId} was found");
            }
            // A null first conversion is reported as missing info for the requested format.
            if (mediaItem.MediaConversions[0] == null)
            {
                throw new ApplicationException($"No info for media item {mediaItemId} and conversion format {mediaFormatId} was found.");
            }

            return Json(mediaItem);
        }

        /// <summary>
        /// Presents the available media items options for insert
        /// </summary>
        public ActionResult GetInsertMediaInformation(int mediaFormatId, List<int> mediaIds)
        {
            // Insert information is returned in the request's culture. Publish details, extra
            // formats, the URL base and extra metadata come from the cookie set earlier.
            string language = Thread.CurrentThread.CurrentCulture.Name;

            //Get additional attributes from cookies that was previously set.
            CommandLineParameters cliP = CookieStorage<CommandLineParameters>.Current;

            // Setup PublishInfo
            PublishInfo publishInfo = PublishInfo.Empty;
            // PublishInfo stays Empty unless the cookie carries publish details.
            if (cliP.PublishDetails != null)
            {
                publishInfo = new PublishInfo(cliP.SiteIdentifier, cliP.PublishDetails);
            }

            var selectedFormat = new MediaFormatBase { Id = mediaFormatId };

            // The `as` cast leaves selectedWebMediaFormat null when the format is missing or is
            // not a web format.
            var selectedWebMediaFormat = MediaFormatService.Find(new MediaFormatQuery { Filter = new MediaFormatFilter { Format = selectedFormat } }).FirstOrDefault() as WebMediaFormat;

            // The selected format and the original are always requested. Cookie format ids other
            // than the selected one are added, with their output info looked up first.
            var formats = new List<MediaFormatBase> { selectedFormat, new OriginalFormat() };
            if (cliP.FormatId != null && cliP.FormatId.Any(f => f != mediaFormatId))
            {
                var additionalConversionFormats = cliP.FormatId.Where(f => f != mediaFormatId).Select(id => new MediaFormatBase { Id = id }).ToList();
                if (additionalConversionFormats.Any())
                {


                    var additionalConversionFormatsWithOutputInfo = MediaFormatService.FindFormats(additionalConversionFormats);
                    formats.AddRange(additionalConversionFormatsWithOutputInfo);
                }
            }
            // For a non-system web format, a new WebMediaFormat with the same width and height is
            // also requested.
            if (selectedWebMediaFormat != null && selectedWebMediaFormat.SystemFormat != null)
            {
                if (selectedWebMediaFormat.SystemFormat.Value == false)
                {
                    var creatingNewWebMediaFormatfromMenu = new WebMediaFormat { Height = selectedWebMediaFormat.Height, Width = selectedWebMediaFormat.Width };
                    formats.Add(creatingNewWebMediaFormatfromMenu);

                }
            }

            var mq = new MediaItemQuery();
            // A copy of the incoming id list is used as the filter.
            mq.Filter.Id = new List<int>(mediaIds);

            // Requests the area-of-interest metadata and the system Duration metadata, and only
            // where a value exists.
            mq.Populate.Metadata.Add(new MetadataQuery { Filter = { MetadataDefinitionId = MetadataDefinitionCache.AreaOfInterest.MetadataDefinitionId, IsNull = false } });
            mq.Populate.Metadata.Add(new MetadataQuery { Filter = { Name = "Duration", MetadataDefinitionType = MetadataDefinitionTypes.System, IsNull = false } });

            mq.Populate.MediaFormats = formats;

            mq.Populate.Language = language;
            mq.Populate.PublishInfo = publishInfo;

            // Conversion URLs are built against the URL base stored in the cookie.
            mq.MediaUrlBase = cliP.MediaUrlBase;
            if (cliP.AdditionalMetadataIds != null && cliP.AdditionalMetadataIds.Any())
            {
                var additionalMetadataFilters =
                    cliP.AdditionalMetadataIds.Select(mid => new MetadataQuery() { Filter = { MetadataDefinitionId = mid, IsNull = false } });
                mq.Populate.Metadata.AddRange(additionalMetadataFilters);
            }
            var media = MediaService.Find(mq).ToList();

            // No matching media gives a NoContent result instead of JSON.
            if (media.Count == 0)
            {
                return NoContent();
            }
            // The list is returned in the reverse of the order the service produced.
            media.Reverse();

            // remove nulls
            foreach (var mediaMediaItem in media)
            {
                // Null conversions are removed, so each item lists only formats that produced
                // output.
                mediaMediaItem.MediaConversions = mediaMediaItem.MediaConversions.Where(m => m != null).ToList();
            }

            // One item is returned as a single object and several as an array, so callers must
            // accept both shapes.
            if (media.Count == 1)
            {
                return Json(media[0]);
            }
            else
            {
                return Json(media);
            }

        }


        /// <summary>
        /// Gets the available formats for download.
        /// </summary>
        /// <param name="mediaItemIds">The media item ids.</param>
        /// <returns>ActionResult.</returns>
        public ActionResult GetAvailableFormatsForPublish(List<int> mediaItemIds, string mediaUrlBase)
        {

            // Requests the original plus every non-system format for the given items.
            var mq = new MediaItemQuery();
            mq.Filter.Id = mediaItemIds;

            mq.Populate.MediaFormats.Add(new OriginalFormat());
            mq.Populate.MediaFormats.Add(new MediaFormatBase { SystemFormat = false });

            mq.MediaUrlBase = mediaUrlBase;
            
            // Only the first returned item is used, even when several ids are passed.
            var media = MediaService.Find(mq).FirstOrDefault();
            if (media == null)
            {
                return Json(null);
            }

            // The original is found by the conversion name "Original". Without it the result is
            // JSON null.
            var original = media.MediaConversions.FirstOrDefault(mc => mc.MediaFormatName == "Original");

            if (original == null )
            {
                return Json(null);
            }

            List<Media> response;
            if (IsEditable(original.ContentType) == false)
            {
                response = new List<Media>();
                response.Add(original);
            }
            else
            {

                // File icons and null entries are dropped. The conversion named like the Image
                // output type comes first, then the rest in name order.
                response =
                    media.MediaConversions.Where(mc => mc != null && mc.IsFileIcon == false).OrderByDescending(mc => mc.MediaFormatName == MediaFormatOutputTypes.Image.ToString()).ThenBy(mc => mc.MediaFormatName).ToList();
            }

            return Json(response);
        }

        private bool IsEditable(string contentType)
        {
            return true;
        }

        /// <summary>
        /// Gets the available media formats.
        /// </summary>
        /// <param name="mediaItemIds">The media item ids.</param>
        /// <returns>ActionResult.</returns>
        public ActionResult GetAvailableMediaFormats(List<int> mediaItemIds)
        {
            // load mediaitemquery format conversion
            var response = new List<FormatItemModel>();
            // Loads the items with their access and download permissions, to check that each one
            // may be downloaded.
            var mediaItems =
                Client.Load<LightboxMediaItem>(mediaItemIds).Include(x => x.Access).Include(x => x.CanBeDownloaded).Include(x => x.Categories).Include(x => x.Agreements)
                .ToList();

            // If any item cannot be downloaded, or none were found, the response holds no formats.
            var hasRestrictedDownloads = mediaItems.Any(m => m.CanBeDownloaded.GetValueOrDefault() == false);

            if (mediaItems.Count > 0 && !hasRestrictedDownloads)
            {
                var mq = new MediaItemQuery();
                mq.Filter.Id = mediaItems.Select(x => x.Id).ToList();

                mq.Populate.MediaFormats.Add(new OriginalFormat());
                mq.Populate.MediaFormats.Add(new MediaFormatBase { SystemFormat = false });

                var mi = MediaService.Find(mq).ToList();
                List<FormatItemModel> commonFormats = null;
                // The first item seeds the common set, and each later item is intersected with it
                // by Id. For example {3, 5, 8} and {5, 8, 9} leave {5, 8}. The loop stops early
                // once the set is empty.
                foreach (var mediaItem in mi)
                {
                    if (commonFormats != null && commonFormats.Count == 0)
                    {
                        // the lists are empty, since nothing can be common for these items
                        break;
                    }

                    // The first conversion is skipped and its content type is applied to every
                    // entry.
                    var mediaItemFormats = mediaItem.MediaConversions.Skip(1).Where(x => x != null).Select(x => new FormatItemModel
                    {
                        Id = x.MediaFormatId,
                        Name = x.MediaFormatName,
                        ContentType = mediaItem.MediaConversions[0].ContentType
                    }).ToList();

                    // Intersect keeps the entries and order of the running set, so names come from
                    // the first item that listed each format.
                    commonFormats = commonFormats?.Intersect(mediaItemFormats, new LambdaEqualityComparer<FormatItemModel>(f => f.Id)).ToList() ?? mediaItemFormats;
                }


                
                // Create a formatmodel for Original.
                response.Add(new FormatItemModel
                {
                    Name = mi[0].MediaConversions[0].MediaFormatName,
                    Id = mi[0].MediaConversions[0].MediaFormatId,
                    MediaFormatOutputType = MediaFormatOutputTypes.Image,
                    ContentType = mi[0].MediaConversions[0].ContentType,
                });

                // Common formats follow the Original entry at index 0. The offset i + 1 pairs the
                // i-th looked-up format with the i-th common format to copy its output type.
                if (commonFormats != null && commonFormats.Count > 0)
                {
                    response.AddRange(commonFormats);

                    var formatsWithOutputInfo = MediaFormatService.FindFormats(commonFormats.Select(x => new MediaFormatBase { Id = x.Id }).ToList());

                    for (int i = 0; i < formatsWithOutputInfo.Count; i++)
                    {
                        response[i + 1].MediaFormatOutputType = formatsWithOutputInfo[i].MediaFormatOutputType;
                    }
                }
            }

            // The entry named "Image" is sorted first and the rest by name. This happens after
            // output types are assigned, so it only reorders the entries.
            response = response.OrderByDescending(mc => mc.Name == MediaFormatOutputTypes.Image.ToString()).ThenBy(mc => mc.Name).ToList();

            return Json(response);
        }

        /// <summary>
        /// Downloads the media items.
        /// </summary>
        /// <param name="mediaItemIds">The media item ids.</param>
        /// <param name="formatId">The format id.</param>
        /// <returns>ActionResult.</returns>
        public ActionResult DownloadMediaItems(string mediaItemIds, int formatId)
        {
            // The ids arrive as a comma-separated string. int.Parse throws on any part that is not
            // a number.
            var ids = mediaItemIds.Split(',').Select(int.Parse).ToList();
            // A single item redirects straight to its conversion URL with download=1. The redirect
            // is written to Response, so the action itself returns null.
            if (ids.Count == 1)
            {
                var mq = new MediaItemQuery();
                mq.Filter.Id = ids;

                mq.Populate.MediaFormats.Add(new MediaFormatBase { Id = formatId });
                var mediaItem = this.MediaService.Find(mq).FirstOrDefault();

                if (mediaItem != null)
                {
                    var url = mediaItem.MediaConversions[0].Url + "?download=1";
                    Response.Redirect(url);
                }
                return null;
            }

            // Several items are packed into a zip archive, and the browser is sent to the archive
            // handler route with name "<path>.zip".
            var zipRelativeFilePath =  MediaContentService.CreateZipArchive(ids, formatId);
            
            return Redirect(Url.HttpRouteUrl("ZipArchiveHandler", new { id = zipRelativeFilePath, name = $"{zipRelativeFilePath}.zip" }));
        }


        /// <summary>
        /// Adds to light box.
        /// </summary>
        /// <param name="mediaItemIds">The media item ids.</param>
        /// <returns>ActionResult.</returns>
        public ActionResult AddToLightBox(List<int> mediaItemIds)
        {
            // Each id is added to the cookie-stored lightbox list. The updated lightbox partial is
            // then rendered.
            foreach (var id in mediaItemIds)
            {
                CookieStorage<CommandLineParameters>.Current.LightboxItems.Add(id);
            }

            return GetLightbox();
        }

        /// <summary>
        /// Gets the light box.
        /// </summary>
        /// <returns>QuasaRo.UI.Mvc.Models.LightboxModel.</returns>
        public ActionResult GetLightbox()
        {
            // Renders the lightbox partial from the current cookie selection.
            return PartialView("_lightbox", CreateLightboxModel());
        }

        /// <summary>
        /// Creates the lightbox model.
        /// </summary>
        /// <returns>LightboxModel.</returns>
        private LightboxModel CreateLightboxModel()
        {
            // An empty selection gives an empty model without any queries.
            if (CommandLineParameters.LightboxItems.Count == 0)
                return new LightboxModel();

            // Counts the vaults where the user can contribute, which is needed for CanBeMoved.
            var visibleVaults = Client.Query<Vault>().Include(v => v.CurrentUserRole).Where(v => v.CurrentUserRole >= VaultRoles.Contribute).ToList().Count;

            var mediaItems =
                Client.Load<LightboxMediaItem>(CommandLineParameters.LightboxItems)
                .Include(x => x.Access)
                .Include(x => x.CanBeDownloaded)
                .Include(x => x.Categories)
                .Include(x => x.Agreements)
                .ToList();
            // When fewer items load than are stored, the cookie list is rewritten to the loaded
            // ids. For example, four stored ids with three loaded leave only those three.
            if (CommandLineParameters.LightboxItems.Count != mediaItems.Count)
            {
                CommandLineParameters.LightboxItems =
                    mediaItems.Select(m => m.Id).ToList();
            }

            foreach (var libraryMediaItem in mediaItems)
            {
                // Same move and share rules as the search paths.
                libraryMediaItem.CanBeMoved = visibleVaults > 1 && libraryMediaItem.Access >= VaultRoles.Contribute;
                libraryMediaItem.CanBeShared = libraryMediaItem.CanBeDownloaded ?? false;
            }


            return new LightboxModel { Items = mediaItems };
        }

        /// <summary>
        /// Removes from light box.
        /// </summary>
        /// <param name="mediaItemIds">The media item ids.</param>
        /// <returns>ActionResult.</returns>
        public ActionResult RemoveFromLightBox(IEnumerable<int> mediaItemIds)
        {
            if (mediaItemIds != null)
            {
                foreach (var id in mediaItemIds)
                {
                    // A failed removal is logged at debug level and the loop continues, so the
                    // other ids are still removed.
                    try
                    {
                        this.CommandLineParameters.LightboxItems.Remove(id);
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("Could not remove item " + id, ex);
                    }

                }
            }

            return PartialView("_lightbox", CreateLightboxModel());
        }

        public ActionResult ClearLightBox(string redirectToAction = null, string redirectToController = null)
        {
            // The selection is reset through the cached cookie object.
            this.CommandLineParameters.LightboxItems = null;

            // With neither redirect argument, the emptied lightbox partial is returned. Otherwise
            // the browser is redirected to the given action and controller.
            if (string.IsNullOrEmpty(redirectToAction) && string.IsNullOrEmpty(redirectToController))
            {
                return PartialView("_lightbox", CreateLightboxModel());
            }
            else
            {
                return RedirectToAction(redirectToAction, redirectToController);
            }
        }

        public ActionResult RefreshVaultList(int[] id)
        {
            // Repopulates the vault list and keeps only the requested ids that still appear in it.
            // A vault the user can no longer see drops out of the selection.
            var model = new LibraryModel { SearchRequestData = new SearchRequestData() };
            PopulateVaultListModel(model);
            if (model.Vaults != null && id != null)
            {
                model.SearchRequestData.SelectedVaultIds =
                    model.Vaults.Where(v => id.Contains(v.Id)).Select(v => v.Id).ToArray();
            }
            return PartialView("_VaultList", model);
        }

        public ActionResult RefreshCategoryList()
        {

            // Returns only the category list, sorted by name, for the category partial.
            var model = new LibraryModel();
            PopulateCategories(model);
            return PartialView("_categoryList", model.Categories);
        }


        public ActionResult RefreshCollectionList()
        {
            // Returns the collection list partial. Collections stay unset if loading them fails.
            var model = new LibraryModel { SearchRequestData = new SearchRequestData() };
            PopulateCollections(model);
            return PartialView("_collectionList", model);
        }

        /// <summary>
        /// Preview model
        /// </summary>
        public ActionResult Preview(int mediaItemId)
        {
            // An unknown id passes a null model to the preview partial.
            var model = Client.Query<PreviewMediaItem>().SingleOrDefault(x=>x.Id==mediaItemId);

            return PartialView("_preview", model);
        }

        public ActionResult ShowDeleteDialog(List<int> mediaItemIds)
        {
            // A null list is rejected before any query.
            if (mediaItemIds == null)
                throw new ArgumentNullException(nameof(mediaItemIds));

            // All requested items are fetched in one query and keyed by id for lookup.
            var mediaItems = Client.Query<MediaDeleteModel.DeleteItem>()
                .Where(x => mediaItemIds.Contains(x.Id))
                .Include(x => x.PublishInformation)
                .ToDictionary(i => i.Id, i => i);

            var response = new List<MediaDeleteModel>();
            // Input order is kept, so the dialog lists items in the order requested.
            foreach (var id in mediaItemIds)
            {
                MediaDeleteModel item;
                if (mediaItems.ContainsKey(id))
                {
                    var validationItem = mediaItems[id];
                    item = new MediaDeleteModel
                    {
                        MediaItemId = id,
                        MediaItemName = validationItem.Name,
                        ImageUrl = validationItem.DeletePreview.Url,
                        Height = validationItem.DeletePreview.Height,
                        Width = validationItem.DeletePreview.Width,
                        WarningMessage = validationItem.PublishInformation == null || validationItem.PublishInformation.Any() == false ? new List<string>() : new List<string>
                        {
                            global::Resources.Library.DeletePublishedWarning
                        }
                    };
                    // Storage that reports it cannot delete the content adds a second warning.
                    var storageInfo = MediaStorageService.GetStorageInfo(id);
                    if (storageInfo != null && !storageInfo.CanDeleteContent)
                    {
                        item.WarningMessage.Add(global::Resources.Library.DeleteExternalStorageWarning);
                    }
                }
                else
                {
                    // Ids that were not found still appear, under a generic name, with no preview
                    // image and no warnings.
                    item = new MediaDeleteModel
                    {
                        MediaItemId = id,
                        MediaItemName = "media item " + id,
                        WarningMessage = new List<string>()
                    };
                }
                response.Add(item);
            }
            
            return PartialView("_deleteMediaDialog", response);
        }

        public ActionResult Delete(List<int> mediaItemIds)
        {
            // Deletes the given items and returns an empty result.
            MediaService.DeleteMediaItems(mediaItemIds);
            return new EmptyResult();
        }

        /// <summary>
        /// Information control
        /// </summary>
        public ActionResult Information(int id)
        {

            // Loads categories, agreements, and non-null system and custom metadata for one item.
            var info = Client.Query<InformationMedia>()
                .Where(x => x.Id == id)
                .Include(m => m.Categories)
                .Include(m => m.Agreements)
                .Include(x => x.Metadata.Where(m => m.DefinitionType == MetadataDefinitionTypes.System && m.IsNull == false))
                .Include(x => x.Metadata.Where(m => m.DefinitionType == MetadataDefinitionTypes.Custom && m.IsNull == false))
                .SingleOrDefault();

            if (info == null)
            {
                // An unknown id returns 404 with a message.
                return HttpNotFound(string.Format("No item with id {0} was found", id));
            }

            var meta = info.Metadata ?? new List<Metadata>();

            // Symbol metadata is custom metadata with a symbol key and a non-null value. A boolean
            // counts only when true.
            var symbolMetadatas = meta.Where(m => m.DefinitionType == MetadataDefinitionTypes.Custom && m.HasSymbolKey() && m.Value != null && ((!(m.Value is bool)) || ((bool)m.Value))).ToList();

            // The item's metadata is replaced with the system entries only. Custom values reach
            // the view through SymbolMetadatas.
            info.Metadata = meta.Where(m => m.DefinitionType == MetadataDefinitionTypes.System).ToList();

            // A missing vault shows as an empty vault name.
            var vault = Client.Query<Vault>().Where(v => v.Id == info.VaultId).SingleOrDefault();

            var myMetaInfo = new MetadataInformationViewModel
            {
                VaultName = vault != null ? vault.Name : string.Empty,
                DateAdded = info.DateAdded,
                AddedBy = info.AddedBy,
                Media = info,
                SymbolMetadatas = symbolMetadatas
            };
            return PartialView("_information", myMetaInfo);
        }

        public ActionResult Metadata(int id)
        {
            // Loads non-null metadata and the metadata defined in the vault. Single throws when
            // the id does not exist.
            var info = Client.Query<InformationMedia>()
                .Include(x => x.Metadata.Where(m => m.IsNull == false))
                .Include(x => x.Metadata.Where(m => m.IsDefinedInVault))
                .Single(x => x.Id == id);

            return PartialView("_metadata", info);
        }

        /// <summary>
        /// Gets the moveable vaults.
        /// </summary>
        /// <param name="mediaItemIds">The media item ids.</param>
        /// <returns>ActionResult.</returns>
        public ActionResult GetMoveableVaults(List<int> mediaItemIds)
        {
            var response = new List<Vault>();

            // No loaded items leaves the list empty.
            var mediaItems = Client.Load<MediaItem>(mediaItemIds).ToList();

            if (mediaItems.Count > 0)
            {
                // The move targets are the vaults where the user can contribute.
                response = Client.Query<Vault>().Include(v=>v.CurrentUserRole).Where(v=> v.CurrentUserRole >= VaultRoles.Contribute).ToList();

                // For a single item, its current vault is removed from the targets. With several
                // items, every contribute vault stays listed.
                if (mediaItems.Count == 1)
                {
                    var mediaItem = mediaItems.FirstOrDefault();
                    if (mediaItem != null)
                        response.RemoveAll(x => x.Id == mediaItem.VaultId);
                }
            }

            return Json(response);
        }

        /// <summary>
        /// Gets the vault access.
        /// </summary>
        /// <param name="vaultIds">The vault ids.</param>
        /// <returns>ActionResult.</returns>
        public ActionResult GetVaultAccess(List<int> vaultIds)
        {
            // Vaults are checked one query at a time. The first vault where the user can
            // contribute returns true, and a vault that is not found counts as no access.
            foreach (var id in vaultIds)
            {
                var vault = Client.Query<Vault>().Include(v => v.CurrentUserRole).Where(v => v.Id == id).FirstOrDefault();
                if (vault?.CurrentUserRole >= VaultRoles.Contribute)
                {
                    return Json(true);
                }
            }
            return Json(false);
        }
        public ActionResult EditVideoText(int id)
        {
            // An unknown id returns 404.
            var mediaItem = Client.Load<MediaItem>(id).FirstOrDefault();

            if (mediaItem == null)
            {
                return HttpNotFound($"Media item {id} was not found");
            }

            // Looks up the original content of the item's current version, then the active storage
            // that holds it.
            var originalMediaContentReference = MediaContentService.GetOriginalMediaContentReference(mediaItem.CurrentVersionId);

            var activeMediaStoragePlugin = IVObjectFactory.GetInstance<IApplicationInstanceCache>().ActiveMediaStorages.FirstOrDefault(s => s.Id == originalMediaContentReference.MediaStorageTypeId);

            // Defaults to the legacy embed renderer and tier 0. These are used when the storage is
            // neither of the two types checked below.
            var vm = new EditVideoTextViewModel
            {
                MediaItemId = mediaItem.Id,
                RendererId = QuasaRo.Common.Html.LegacyAzureMediaPlayerEmbedMediaRenderer.RendererId,
                VideoServiceTier = 0
            };

            // The play storage supplies its tier, manifest URL and thumbnail URL, and its own
            // renderer replaces the default.
            if (activeMediaStoragePlugin != null && activeMediaStoragePlugin.Instance is QuasaRo.Core.Lantavan.Play.LantavanPlayStorage lantavanPlayStorage)
            {
                (string ManifestUrl, string ThumbnailUrl)
                 urls = lantavanPlayStorage.GetUrls(originalMediaContentReference);

                vm.VideoServiceTier = (int)lantavanPlayStorage.GetTier();
                vm.ManifestUrl = urls.ManifestUrl;
                vm.ThumbnailUrl = urls.ThumbnailUrl;
                vm.RendererId = QuasaRo.Common.Html.LantavanPlayMediaRenderer.RendererId;
            }
            else if (activeMediaStoragePlugin != null && activeMediaStoragePlugin.Instance is QuasaRo.Core.AzureMediaServices.MediaServiceStorage mediaServiceStorage)
            {
                // The media service storage supplies only its tier. The legacy renderer stays.
                vm.VideoServiceTier = (int)mediaServiceStorage.Tier;
            }

            return View(vm);
        }
        internal void PopulateModelForCurrentUser(LibraryModel model)
        {
            // Records which search back end is active, for the view.
            model.UsingSearchEngine = AssetService.SearchEnabled();

            PopulateVaultListModel(model);

            PopulateCategories(model);

            // The lightbox is built from the cookie, so the page opens with the saved selection.
            model.LightboxModel = CreateLightboxModel();

            PopulateCollections(model);

            // Upload is allowed for administrators, or for users with contribute rights on at
            // least one loaded vault.
            model.HasUploadRights = IvSecurity.IsUserInRole(GlobalRoles.Administrator)
                         || (model.Vaults != null && model.Vaults.Any(v => v.CurrentUserRole >= VaultRoles.Contribute));
            
            // A missing toolbar model is created so the upload flag can be copied onto it.
            if (model.ToolbarModel == null)
            {
                model.ToolbarModel = new ToolbarModel();
            }

            model.ToolbarModel.HasUploadRights = model.HasUploadRights;
        }

        private void PopulateCategories(LibraryModel model)
        {
            // Categories are sorted by name for display.
            model.Categories = CategoryService.GetCategories().OrderBy(c => c.Name).ToList();
        }

        private void PopulateCollections(LibraryModel model)
        {
            // Any failure, including missing authorization, is logged at debug level and leaves
            // Collections unset. The page still renders.
            try
            {
                model.Collections = CollectionService.GetAll().OrderBy(c => c.Name).ToList();
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Debug(ex.Message);
            }
            catch (Exception ex)
            {
                Log.Debug("PopulateCollections failed", ex);
            }
        }

        /// <summary>
        /// Link to consent report
        /// </summary>
        /// <returns></returns>
        [MvcAuthorize(GlobalRoles.AgreementsUser)]
        public ActionResult ConsentReport()
        {
            // Redirects to the library index. The URL fragment opens the consents tab with a
            // consent status filter value, the published filter and a new-session flag.
            return new RedirectResult($"{Url.Action("Index")}#tab=consents&consentStatusFilter={11}&isPublishedFilter=true&newSession=1");
        }


        /// <summary>
        /// Maps a search asset to a LibraryMediaItem with the same rules as the local function in
        /// the search-engine path: state flags, the original conversion, images, symbols, view as
        /// the default access, and thumbnails.
        /// </summary>
        private LibraryMediaItem MapAssetToLibraryItem(Asset a)
        {
            var state = AssetStates.None;
            if (a.IsShared) state = state | AssetStates.MediaShared;
            if (a.IsPublished) state = state | AssetStates.MediaPublished;



            // SingleOrDefault throws if more than one conversion carries the original format id.
            var originalConversion = a.Conversions?.Where(c => c.FormatId == _applicationInstanceCache.OriginalFormat.Id).SingleOrDefault();
            var conversions = a.Conversions?.Where(c => c != null).Select(c => c.ToImage()).ToList();

            var item = new LibraryMediaItem
            {
                Id = a.Id,
                Name = a.Name,
                VersionId = a.VersionId,
                CurrentVersionId = a.VersionId,
                ContentType = a.ContentType,
                State = state,
                OriginalMedia = originalConversion?.ToMedia(),
                MediaConversions = a.Conversions?.Select(c => (Media)c.ToImage()).ToList(),
                VaultId = a.VaultId,
                CanBeDownloaded = a.CanBeDownloaded,
                AssetSymbols = a.Symbols,
                Access = a.Access ?? VaultRoles.View
            };

            // Thumbnails are chosen from the non-null conversions; see AssignThumbs.
            AssignThumbs(item, conversions);

            return item;
        }
    }
}
