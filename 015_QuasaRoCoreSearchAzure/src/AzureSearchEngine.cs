/*
 * Implements the asset search engine contract against a search service described by a connection
 * string with service, index and apikey entries. Each index operation goes through CreateHelper,
 * which first fills any missing index name, service name and API key of the given SearchIndexInfo
 * from that connection string, then maps the info's integer version to a schema version and builds
 * a SearchIndexHelper for that single call. Search requests are turned into a SearchRequestBody,
 * with the column list, query type and search mode normalised first. ConnectionString must be set
 * before any index operation, otherwise UpdateIndexInfoConfig throws.
 */
namespace QuasaRo.Core.Search.Azure
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text.RegularExpressions;
	using System.Threading.Tasks;

	using QuasaRo.Common.Data;
	using QuasaRo.Common.Lib;
	using QuasaRo.Core.Common.Data;
	using QuasaRo.Core.Common.Search;
	using QuasaRo.Core.Lib;
	using QuasaRo.Core.Search.Azure.Data;

	public class AzureSearchEngine : IAssetSearchEngine
	{
		/// <summary>
		/// Newest index version this engine reports; 12 maps to V20230111 in
		/// GetSearchIndexSchemaVersion.
		/// </summary>
		public const int CurrentVersion = 12;
		/// <summary>
		/// Parsed connection string; null means the engine is disabled and any helper creation
		/// throws.
		/// </summary>
		private ConnectionStringBuilder _connectionStringBuilder;

		public string ConnectionString
		{
			// A null, empty or whitespace value clears the builder and disables the engine instead
			// of being parsed.
			set => _connectionStringBuilder = string.IsNullOrWhiteSpace(value) ? null : new ConnectionStringBuilder(value);
		}

		public bool Enabled => _connectionStringBuilder != null;
		public string Description => Enabled ? ("Service: " + _connectionStringBuilder["service"] + " Index:" + _connectionStringBuilder["index"]) : string.Empty;

		/// <summary>
		/// Prefix shared by all index names, e.g. index entry "assets" gives "assets-", so the
		/// index for id 42 is "assets-42".
		/// </summary>
		private string IndexBaseName => _connectionStringBuilder["index"] + "-";

		public int GetSchemaVersion() => CurrentVersion;

		/// <summary>
		/// Checks thresholds from highest down: 12 and above give V20230111, 8 to 11 give
		/// V20210311, 7 gives V20191219, exactly 6 gives V20190506, and anything lower, negatives
		/// included, gives V20171111Preview.
		/// </summary>
		public static SearchIndexSchemaVersions GetSearchIndexSchemaVersion(int indexVersion)
		{
			if (indexVersion > 11)
			{
				return SearchIndexSchemaVersions.V20230111;
			}

			if (indexVersion > 7)
			{
				return SearchIndexSchemaVersions.V20210311;
			}

			if (indexVersion > 6)
			{
				return SearchIndexSchemaVersions.V20191219;
			}

			if (indexVersion >= 6)
			{
				return SearchIndexSchemaVersions.V20190506;
			}

			return SearchIndexSchemaVersions.V20171111Preview;
		}

		public bool IndexExists(SearchIndexInfo indexInfo)
			=> CreateHelper(indexInfo).IndexExists();

		public async Task<bool> IndexExistsAsync(SearchIndexInfo indexInfo)
			=> await CreateHelper(indexInfo).IndexExistsAsync();

		public async Task<ODataResponse<IIndexableAsset>> SearchAsync(SearchIndexInfo indexInfo, AssetsSearchRequest request)
		{
			ISearchIndexHelper helper = CreateHelper(indexInfo);
			var body = CreateSearchRequestBody(request);

			var response = await helper.SearchAsync(body);

			// Count, facets and hits are copied, each hit cast to IIndexableAsset.
			return new ODataResponse<IIndexableAsset>()
			{
				Count = response.Count,
				Facets = response.Facets,
				Value = response.Value.Select(i => (IIndexableAsset)i).ToList()
			};
		}

		public ODataResponse<IIndexableAsset> Search(SearchIndexInfo indexInfo, AssetsSearchRequest request)
		{
			ISearchIndexHelper helper = CreateHelper(indexInfo);
			var body = CreateSearchRequestBody(request);

			var response = helper.Search(body);
			// Only count and hits are copied into this result.
			return new ODataResponse<IIndexableAsset>()
			{
				Count = response.Count,
				Value = response.Value.Select(i => (IIndexableAsset)i).ToList()
			};
		}

		public async Task<ODataResponse<ISuggestionItem>> SuggestAsync(SearchIndexInfo indexInfo, AssetsSearchRequest request)
		{
			ISearchIndexHelper helper = CreateHelper(indexInfo);
			// The request is handed to the helper as is, without the body translation that
			// searches go through.
			var response = await helper.SuggestAsync(request);
			return new ODataResponse<ISuggestionItem>()
			{
				Count = response.Count,
				Value = response.Value.Select(i => (ISuggestionItem)i).ToList()
			};
		}

		public async Task<Core.Common.Search.IndexOperationResponse> IndexAssetsAsync(SearchIndexInfo indexInfo, IList<IIndexableAsset> assets)
		{
			ISearchIndexHelper helper = CreateHelper(indexInfo);

			// Each asset is wrapped in a SearchIndexableAsset and all are sent in one batch.
			var response = await helper.IndexDocumentsAsync<SearchIndexableAsset>(assets.Select(a => new SearchIndexableAsset(a)));

			return CreateIndexOperationResponse(response);
		}

		public Core.Common.Search.IndexOperationResponse IndexAssets(SearchIndexInfo indexInfo, IList<IIndexableAsset> assets)
		{
			// A null or empty list is rejected before any helper is created, so the connection
			// string is not checked in that case.
			if (assets == null || assets.Count == 0)
			{
				throw new ArgumentNullException("You need to supply atleast one asset to index", nameof(assets));
			}

			ISearchIndexHelper helper = CreateHelper(indexInfo);

			var response = helper.IndexDocuments(assets.Select(a => new SearchIndexableAsset(a)));

			return CreateIndexOperationResponse(response);
		}

		private static Core.Common.Search.IndexOperationResponse CreateIndexOperationResponse(ODataResponse<IndexDocumentResponseItem> oDataResponse)
		{
			return new Core.Common.Search.IndexOperationResponse()
			{
				Documents = oDataResponse.Value.Select(r => new IndexDocumentResponse()
				{
					Id = int.Parse(r.Key),
					ErrorMessage = r.ErrorMessage,
					StatusCode = r.StatusCode,
					Success = r.Status
				}).ToList()
			};
		}

		public async Task IndexAssetAsync(SearchIndexInfo indexInfo, IIndexableAsset asset)
		{
			ISearchIndexHelper helper = CreateHelper(indexInfo);

			var request = new SearchIndexableAsset(asset);

			await helper.IndexDocumentsAsync(new List<SearchIndexableAsset> { request });
		}

		public async Task DeleteAssetAsync(SearchIndexInfo indexInfo, int id)
		{
			ISearchIndexHelper helper = CreateHelper(indexInfo);

			// Deletion uses the indexing call: a document carrying only the id and the delete
			// action removes that id.
			var request = new SearchIndexableAsset()
			{
				SearchAction = "delete",
				Id = id
			};
			await helper.IndexDocumentsAsync(new List<SearchIndexableAsset> { request });
		}

		public void DeleteAssets(SearchIndexInfo indexInfo, IList<int> ids)
		{
			// Returns before creating a helper, so the connection string is not checked when there
			// is nothing to delete.
			if (ids == null || ids.Count == 0)
			{
				return;
			}

			ISearchIndexHelper helper = CreateHelper(indexInfo);

			var assets = ids.Select(i => new SearchIndexableAsset() { SearchAction = "delete", Id = i }).ToList();

			helper.IndexDocuments(assets);
		}

		public void DeleteAssetsInVault(SearchIndexInfo indexInfo, int vaultId)
		{
			// Searches pages of at most 250 ids filtered by vault and deletes each page; the loop
			// ends only when a search for the vault returns no hits, so it relies on earlier
			// deletions showing up in the next search.
			while (true)
			{
				var response = Search(
					indexInfo,
					new AssetsSearchRequest()
					{
						Select = "id",
						Top = 250,
						Filter = $"vaultId eq {vaultId}"
					});

				if (response.Value.Count == 0)
				{
					break;
				}

				var ids = response.Value.Select(i => i.Id).ToArray();
				DeleteAssets(indexInfo, ids);
			}
		}

		private SearchRequestBody CreateSearchRequestBody(AssetsSearchRequest request)
		{
			// A null request yields a null body, which callers pass on to the helper unchanged.
			if (request == null)
			{
				return null;
			}

			var searchRequest = new SearchRequestBody();

			var defaultColumns = "id,vaultId,name,modifiedBy,modified,contentType,versionId,isShared,isPublished,conversions,metadata,canBeDownloaded,agreementId,category,categoryId";

			// Add consentUserAgreements only for api version 18-04-25 and later
			if (OwinContextObject.ApiVersion >= ApiVersions.V18_04_25)
			{
				// The API version comes from the ambient request context, so the default column
				// set can differ per incoming request.
				defaultColumns += ",consentUserAgreements";
			}
            
			// An explicit Select replaces the default list entirely; its column names must be
			// distinct, since ToDictionary throws ArgumentException on a repeated key.
			string select = !string.IsNullOrWhiteSpace(request.Select) ? request.Select : defaultColumns;
			// Fix select param
			var selectedColumns = select.Split(',').ToDictionary(s => s, s => s);

			// Translate "categories" to "categoryId,category"
			if (selectedColumns.ContainsKey("categories"))
			{
				// E.g. "name,categories" becomes name, categoryId and category; a column already
				// present is not added twice.
				if (!selectedColumns.ContainsKey("categoryId"))
				{
					selectedColumns.Add("categoryId", "categoryId");
				}

				if (!selectedColumns.ContainsKey("category"))
				{
					selectedColumns.Add("category", "category");
				}
				selectedColumns.Remove("categories");
			}

			// The dictionary keys are joined back into the column list sent to the service.
			select = selectedColumns.Keys.Csv();
			searchRequest.Select = select;

			if (!string.IsNullOrWhiteSpace(request.Search))
			{
				var search = BuildSearchString(request);

				searchRequest.Search = search;
			}

			if (!string.IsNullOrWhiteSpace(request.Filter))
			{
				searchRequest.Filter = request.Filter;
			}

			if (!string.IsNullOrWhiteSpace(request.OrderBy))
			{
				searchRequest.OrderBy = request.OrderBy;
			}

			if (request.Count)
			{
				searchRequest.Count = true;
			}

			// A Top of zero is forwarded, whereas Skip is only set when positive.
			if (request.Top >= 0)
			{
				searchRequest.Top = request.Top;
			}

			if (request.Skip > 0)
			{
				searchRequest.Skip = request.Skip.Value;
			}

			if (!string.IsNullOrWhiteSpace(request.SuggesterName))
			{
				searchRequest.SuggesterName = request.SuggesterName;
			}

			// Lucene and Wildcard both need the full query syntax; Simple leaves QueryType unset.
			switch (request.QueryType)
			{
				case AssetSearchQueryTypes.Lucene:
				case AssetSearchQueryTypes.Wildcard:
					searchRequest.QueryType = "full";
					break;
			}
			// Any mode other than All leaves SearchMode unset.
			if (request.SearchMode == AssetSearchModes.All)
			{
				searchRequest.SearchMode = "all";
			}
			
			// A null or empty facet array leaves Facets unset.
			if(request.Facet?.Length > 0)
			{
				searchRequest.Facets = request.Facet;
			}
			return searchRequest;
		}

		private string BuildSearchString(AssetsSearchRequest request)
		{
			// If QueryType matches none of the branches below, the search text is sent unchanged.
			string search = request.Search;

			if (request.QueryType == AssetSearchQueryTypes.Simple)
			{
				// For simple queries, parentheses are cleaned first and negative terms are
				// rewritten on that cleaned text.
				search = SearchStringUtil.RemoveInvalidParenthesis(request.Search);
				search = SearchStringUtil.AddAndToNegativeSearchTerms(search);
			}
			else if (request.QueryType == AssetSearchQueryTypes.Lucene)
			{
				search = SearchStringUtil.BuildLuceneSearchString(request.Search);
			}
			else if (request.QueryType == AssetSearchQueryTypes.Wildcard)
			{
				search = SearchStringUtil.BuildWildcardSearchString(search);
			}

			return search;
		}

		/// <summary>
		/// Fills missing fields of indexInfo in place before reading them, so the caller's object
		/// is changed; internal virtual, so a derived class can substitute the helper.
		/// </summary>
		internal virtual ISearchIndexHelper CreateHelper(SearchIndexInfo indexInfo)
		{
			UpdateIndexInfoConfig(indexInfo);

			var version = GetSearchIndexSchemaVersion(indexInfo.Version);

			return new SearchIndexHelper(indexInfo.ServiceName, indexInfo.ApiKey, indexInfo.IndexName, version);
		}

		/// <summary>
		/// Builds its own info only to resolve service and key, and passes a null index name so the
		/// helper is not bound to one index, as ListIndexes needs.
		/// </summary>
		internal virtual ISearchIndexHelper CreateSystemHelper(int indexVersion)
		{
			var indexInfo = new SearchIndexInfo(1, indexVersion);
			UpdateIndexInfoConfig(indexInfo);

			var version = GetSearchIndexSchemaVersion(indexInfo.Version);
			return new SearchIndexHelper(indexInfo.ServiceName, indexInfo.ApiKey, null, version);
		}

		public bool UpdateIndexInfoConfig(SearchIndexInfo info)
		{
			// A null info returns false before the connection string is checked.
			if (info == null)
			{
				return false;
			}

			// Fields already set on info are kept; only empty ones are filled, and changed reports
			// whether any was.
			bool changed = false;

			if (_connectionStringBuilder == null)
			{
				throw new QuasaRoCoreException("ConnectionString property is not set");
			}

			// Try get index name
			if (string.IsNullOrEmpty(info.IndexName))
			{
				// A name can only be derived from a non-zero id, e.g. id 7 with index "assets"
				// becomes "assets-7".
				if (info.Id == 0)
				{
					throw new QuasaRoCoreException("You need to assign an id before updating the index info config");
				}

				
				info.IndexName = $"{IndexBaseName}{info.Id}";
				changed = true;
			}

			// Try get service name
			if (string.IsNullOrEmpty(info.ServiceName))
			{
				var service = this._connectionStringBuilder["service"];
				// Connection string values must be non-blank, while info fields are only replaced
				// when null or empty.
				if (string.IsNullOrWhiteSpace(service))
				{
					throw new QuasaRoCoreException("Missing service in ConnectionString");
				}

				info.ServiceName = service;
				changed = true;
			}

			// Try get api key
			if (string.IsNullOrEmpty(info.ApiKey))
			{
				var apiKey = this._connectionStringBuilder["apikey"];
				if (string.IsNullOrWhiteSpace(apiKey))
				{
					throw new QuasaRoCoreException("Missing apiKey in ConnectionString");
				}

				info.ApiKey = apiKey;
				changed = true;
			}

			return changed;
		}

		public async Task DeleteIndexAsync(SearchIndexInfo indexInfo)
		{
			ISearchIndexHelper helper = CreateHelper(indexInfo);
			await helper.DeleteIndexAsync();
		}

		public void DeleteIndex(SearchIndexInfo indexInfo)
		{
			ISearchIndexHelper helper = CreateHelper(indexInfo);
			helper.DeleteIndex();
		}

		public void EnsureIndexExists(SearchIndexInfo indexInfo)
		{
			ISearchIndexHelper helper = CreateHelper(indexInfo);

			// An existing index is never recreated or updated here, only a missing one is created.
			var exists = helper.IndexExists();

			if (exists)
			{
				return;
			}

			// The schema JSON is chosen by the same version mapping that configured the helper.
			var schema = SchemaUtil.GetAssetSchema(GetSearchIndexSchemaVersion(indexInfo.Version));

			helper.CreateIndex(schema);
		}

		public async Task EnsureIndexExistsAsync(SearchIndexInfo indexInfo)
		{
			ISearchIndexHelper helper = CreateHelper(indexInfo);

			bool exists = await helper.IndexExistsAsync();

			if (exists)
			{
				return;
			}

			var schema = SchemaUtil.GetAssetSchema(GetSearchIndexSchemaVersion(indexInfo.Version));

			await helper.CreateIndexAsync(schema);
		}

		public async Task<IIndexStatistics> GetStatisticsAsync(SearchIndexInfo indexInfo)
		{
			ISearchIndexHelper helper = CreateHelper(indexInfo);

			// Returns null rather than throwing when the index does not exist.
			if (!await helper.IndexExistsAsync())
			{
				return null;
			}

			return await helper.GetIndexStatisticsAsync();
		}

		public IList<IAssetSearchEngineIndex> ListIndexes(int indexVersion)
		{
			ISearchIndexHelper helper = CreateSystemHelper(indexVersion);

			var result = helper.ListIndexes();

			// Null is returned both when the service lists no indexes and when none match below,
			// never an empty list.
			if (!(result?.Value?.Count > 0))
			{
				return null;
			}

			// Keeps only names made of the escaped base name followed by digits, e.g. "assets-12"
			// matches but "assets-12-old" and "other-3" do not.
			var indexes = result.Value.Where(i => Regex.IsMatch(i.Name, "^" + Regex.Escape(IndexBaseName) + @"\d+$")).ToList();

			if (!indexes.Any())
			{
				return null;
			}

			// The digit suffix after the prefix becomes the index id, so "assets-12" yields 12.
			return indexes.Select(i => new AzureSearchEngineIndex(int.Parse(i.Name.Substring(IndexBaseName.Length))))
								 .Cast<IAssetSearchEngineIndex>()
								 .ToList();
		}
	}
}
