namespace QuasaRo.Core.Search.Azure
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net;
	using System.Net.Http;
	using System.Text;
	using System.Threading.Tasks;

	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;
	using Newtonsoft.Json.Serialization;

	using QuasaRo.Common.Data;
	using QuasaRo.Core.Common.Search;
	using QuasaRo.Core.Search.Azure.Data;

	/// <summary>
	/// Talks to one index of a search service over its REST interface (JSON, "api-key" header). The
	/// service is a name, reached at https://{name}.search.windows.net, or a full base address such as
	/// http://127.0.0.1:5000.
	/// </summary>
	public class SearchIndexHelper : ISearchIndexHelper
	{
		/// <summary>
		/// The suggester the asset schemas define; used when a request names none.
		/// </summary>
		public const string DefaultSuggesterName = "sg";

		private static readonly HttpClient Client = new HttpClient();

		private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
		{
			ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
			NullValueHandling = NullValueHandling.Ignore,
			DateTimeZoneHandling = DateTimeZoneHandling.Utc
		};

		private readonly string _apiKey;
		private readonly string _baseUrl;

		public SearchIndexHelper(string serviceName, string apiKey, string indexName, SearchIndexSchemaVersions searchIndexSchemaVersion)
		{
			ServiceName = serviceName;
			IndexName = indexName;
			SearchIndexSchemaVersion = searchIndexSchemaVersion;
			_apiKey = apiKey;
			_baseUrl = serviceName.Contains("://") ? serviceName.TrimEnd('/') : $"https://{serviceName}.search.windows.net";
		}

		public string ServiceName { get; }

		public string IndexName { get; }

		public SearchIndexSchemaVersions SearchIndexSchemaVersion { get; }

		/// <summary>
		/// The service's api-version each schema was written for.
		/// </summary>
		private string ApiVersion
		{
			get
			{
				switch (SearchIndexSchemaVersion)
				{
					case SearchIndexSchemaVersions.V20171111Preview:
						return "2017-11-11-Preview";
					case SearchIndexSchemaVersions.V20190506:
					case SearchIndexSchemaVersions.V20191219:
						return "2019-05-06";
					default:
						return "2020-06-30";
				}
			}
		}

		public async Task DeleteIndexAsync()
			=> await SendAsync(HttpMethod.Delete, $"indexes/{IndexName}", null).ConfigureAwait(false);

		public void DeleteIndex() => DeleteIndexAsync().GetAwaiter().GetResult();

		public async Task CreateIndexAsync(string schema)
		{
			var index = JObject.Parse(schema);
			index["name"] = IndexName;
			await SendAsync(HttpMethod.Put, $"indexes/{IndexName}", index.ToString(Formatting.None)).ConfigureAwait(false);
		}

		public void CreateIndex(string schema) => CreateIndexAsync(schema).GetAwaiter().GetResult();

		public async Task<ODataResponse<IndexDocumentResponseItem>> IndexDocumentsAsync<T>(IEnumerable<T> documents) where T : IIndexDocument
			=> await PostAsync<ODataResponse<IndexDocumentResponseItem>>("docs/index", new { value = documents.ToList() }).ConfigureAwait(false);

		public ODataResponse<IndexDocumentResponseItem> IndexDocuments<T>(IEnumerable<T> documents) where T : IIndexDocument
			=> IndexDocumentsAsync(documents).GetAwaiter().GetResult();

		public async Task<ODataResponse<SearchIndexableAsset>> SearchAsync(SearchRequestBody body)
			=> await PostAsync<ODataResponse<SearchIndexableAsset>>("docs/search", body ?? new SearchRequestBody()).ConfigureAwait(false);

		public ODataResponse<SearchIndexableAsset> Search(SearchRequestBody body) => SearchAsync(body).GetAwaiter().GetResult();

		public async Task<ODataResponse<SuggestionItem>> SuggestAsync(AssetsSearchRequest request)
		{
			var body = new
			{
				search = request.Search,
				suggesterName = string.IsNullOrWhiteSpace(request.SuggesterName) ? DefaultSuggesterName : request.SuggesterName,
				filter = request.Filter,
				select = request.Select,
				orderby = request.OrderBy,
				top = request.Top
			};
			return await PostAsync<ODataResponse<SuggestionItem>>("docs/suggest", body).ConfigureAwait(false);
		}

		/// <summary>
		/// The HTTP client is shared by all helpers, so there is nothing of this one's to release.
		/// </summary>
		public void Dispose()
		{
		}

		public async Task<bool> IndexExistsAsync()
		{
			using (var response = await Client.SendAsync(CreateRequest(HttpMethod.Get, $"indexes/{IndexName}", null)).ConfigureAwait(false))
			{
				if (response.StatusCode == HttpStatusCode.NotFound)
					return false;
				await EnsureSuccessAsync(response).ConfigureAwait(false);
				return true;
			}
		}

		public bool IndexExists() => IndexExistsAsync().GetAwaiter().GetResult();

		public async Task<IIndexStatistics> GetIndexStatisticsAsync()
			=> JsonConvert.DeserializeObject<IndexStatistics>(await SendAsync(HttpMethod.Get, $"indexes/{IndexName}/stats", null).ConfigureAwait(false), JsonSettings);

		public async Task<AnalyzeResponse> AnalyzeAsync(string analyzer, string text)
			=> await PostAsync<AnalyzeResponse>("analyze", new { text, analyzer }).ConfigureAwait(false);

		public ListIndexesResponse ListIndexes()
			=> JsonConvert.DeserializeObject<ListIndexesResponse>(SendAsync(HttpMethod.Get, "indexes", null, "&$select=name").GetAwaiter().GetResult(), JsonSettings);

		private async Task<TResult> PostAsync<TResult>(string indexPath, object body)
		{
			var json = await SendAsync(HttpMethod.Post, $"indexes/{IndexName}/{indexPath}", JsonConvert.SerializeObject(body, JsonSettings)).ConfigureAwait(false);
			return JsonConvert.DeserializeObject<TResult>(json, JsonSettings);
		}

		private async Task<string> SendAsync(HttpMethod method, string path, string json, string query = "")
		{
			using (var response = await Client.SendAsync(CreateRequest(method, path, json, query)).ConfigureAwait(false))
			{
				await EnsureSuccessAsync(response).ConfigureAwait(false);
				return response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
			}
		}

		private HttpRequestMessage CreateRequest(HttpMethod method, string path, string json, string query = "")
		{
			var request = new HttpRequestMessage(method, $"{_baseUrl}/{path}?api-version={ApiVersion}{query}");
			request.Headers.Add("api-key", _apiKey);
			if (json != null)
				request.Content = new StringContent(json, Encoding.UTF8, "application/json");
			return request;
		}

		private static async Task EnsureSuccessAsync(HttpResponseMessage response)
		{
			if (response.IsSuccessStatusCode)
				return;

			var message = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
			throw new ApiException(response.StatusCode, string.IsNullOrWhiteSpace(message) ? response.ReasonPhrase : message);
		}
	}
}
