// Stand-in for the media-services management SDK's client (Microsoft.Azure.Management.Media): the service is retired and
// can't be had, so each account (subscription, resource group, name) lives in this process's memory. Assets, transforms,
// jobs, streaming locators and asset filters are kept as sent; nothing encodes, so a job stays Queued until canceled.
// An asset is also named in its container's metadata, so a new process (a restart) finds the account's assets again.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Management.Media.Models;
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using Microsoft.Rest.Azure.OData;

namespace Microsoft.Azure.Management.Media
{
    public class AzureMediaServicesClient : IDisposable
    {
        private static readonly ConcurrentDictionary<string, Account> Accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);

        public AzureMediaServicesClient(ServiceClientCredentials credentials)
        {
            Credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
            Assets = new AssetsOperations(this);
            Jobs = new JobsOperations(this);
            Transforms = new TransformsOperations(this);
            StreamingEndpoints = new StreamingEndpointsOperations(this);
            StreamingLocators = new StreamingLocatorsOperations(this);
            AssetFilters = new AssetFiltersOperations(this);
            Mediaservices = new MediaservicesOperations(this);
        }

        public ServiceClientCredentials Credentials { get; }
        public string SubscriptionId { get; set; }
        public AssetsOperations Assets { get; }
        public JobsOperations Jobs { get; }
        public TransformsOperations Transforms { get; }
        public StreamingEndpointsOperations StreamingEndpoints { get; }
        public StreamingLocatorsOperations StreamingLocators { get; }
        public AssetFiltersOperations AssetFilters { get; }
        public MediaservicesOperations Mediaservices { get; }

        internal Account GetAccount(string resourceGroupName, string accountName)
        {
            if (string.IsNullOrEmpty(SubscriptionId) || string.IsNullOrEmpty(resourceGroupName) || string.IsNullOrEmpty(accountName))
            {
                throw new ValidationException("SubscriptionId, resourceGroupName and accountName are required");
            }
            return Accounts.GetOrAdd(SubscriptionId + "/" + resourceGroupName + "/" + accountName, key => new Account(key, accountName));
        }

        internal static ErrorResponseException NotFound(string what) => new ErrorResponseException(HttpStatusCode.NotFound, what + " was not found");

        public void Dispose()
        {
        }

        internal class Account
        {
            public Account(string key, string name)
            {
                Key = key;
                Name = name;
                StreamingEndpoints.Add(new StreamingEndpoint { Name = "default", HostName = name + ".streaming.media.azure.net" });
                foreach (var asset in AttachedStorage.ListAssets(key))
                {
                    Assets[asset.Name] = asset;
                }
            }

            public string Key { get; }
            public string Name { get; }
            public readonly object Sync = new object();
            public readonly Dictionary<string, Asset> Assets = new Dictionary<string, Asset>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, Transform> Transforms = new Dictionary<string, Transform>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, Job> Jobs = new Dictionary<string, Job>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, StreamingLocator> Locators = new Dictionary<string, StreamingLocator>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, AssetFilter> Filters = new Dictionary<string, AssetFilter>(StringComparer.OrdinalIgnoreCase);
            public readonly List<StreamingEndpoint> StreamingEndpoints = new List<StreamingEndpoint>();
        }
    }

    /// <summary>
    /// The storage account attached to the media service: the account of the "AzureStorage" connection string
    /// (config or CUSTOMCONNSTR_AzureStorage), reached at that string's endpoints. Assets in other accounts get no
    /// container here. An asset's container carries the media service's key, the asset's name and creation time in
    /// its metadata.
    /// </summary>
    internal static class AttachedStorage
    {
        static Microsoft.WindowsAzure.Storage.CloudStorageAccount Account()
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["AzureStorage"]?.ConnectionString
                                   ?? Environment.GetEnvironmentVariable("CUSTOMCONNSTR_AzureStorage");
            return string.IsNullOrWhiteSpace(connectionString) ? null : Microsoft.WindowsAzure.Storage.CloudStorageAccount.Parse(connectionString);
        }

        public static Microsoft.WindowsAzure.Storage.Blob.CloudBlobContainer GetContainer(Asset asset)
        {
            var account = Account();
            if (account == null || string.IsNullOrEmpty(asset.Container))
            {
                return null;
            }
            if (!string.Equals(account.Credentials.AccountName, asset.StorageAccountName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return account.CreateCloudBlobClient().GetContainerReference(asset.Container);
        }

        public static void Save(string mediaService, Asset asset)
        {
            var container = GetContainer(asset);
            if (container != null)
            {
                container.CreateIfNotExists();
                container.Metadata["mediaservice"] = mediaService;
                container.Metadata["asset"] = asset.Name;
                container.Metadata["created"] = asset.Created.ToString("o");
                container.SetMetadata();
            }
        }

        public static IEnumerable<Asset> ListAssets(string mediaService)
        {
            var account = Account();
            return account == null ? Enumerable.Empty<Asset>() : account.CreateCloudBlobClient()
                .ListContainers(null, Microsoft.WindowsAzure.Storage.Blob.ContainerListingDetails.Metadata)
                .Where(c => c.Metadata.TryGetValue("mediaservice", out var key) && string.Equals(key, mediaService, StringComparison.OrdinalIgnoreCase))
                .Select(c => new Asset
                {
                    Name = c.Metadata["asset"],
                    Container = c.Name,
                    StorageAccountName = account.Credentials.AccountName,
                    Created = DateTime.Parse(c.Metadata["created"], null, System.Globalization.DateTimeStyles.RoundtripKind),
                    LastModified = c.Properties.LastModified?.UtcDateTime ?? DateTime.UtcNow
                }).ToList();
        }
    }

    public class ValidationException : RestException
    {
        public ValidationException(string message) : base(message)
        {
        }
    }

    public abstract class OperationsBase
    {
        protected OperationsBase(AzureMediaServicesClient client)
        {
            Client = client;
        }

        protected AzureMediaServicesClient Client { get; }
    }

    public class AssetsOperations : OperationsBase
    {
        internal AssetsOperations(AzureMediaServicesClient client) : base(client)
        {
        }

        public Asset Get(string resourceGroupName, string accountName, string assetName)
        {
            var account = Client.GetAccount(resourceGroupName, accountName);
            lock (account.Sync)
            {
                return account.Assets.TryGetValue(assetName, out var asset) ? asset : throw AzureMediaServicesClient.NotFound("Asset " + assetName);
            }
        }

        public Task<Asset> GetAsync(string resourceGroupName, string accountName, string assetName, CancellationToken cancellationToken = default)
            => Task.FromResult(Get(resourceGroupName, accountName, assetName));

        public Asset CreateOrUpdate(string resourceGroupName, string accountName, string assetName, Asset parameters)
        {
            var account = Client.GetAccount(resourceGroupName, accountName);
            lock (account.Sync)
            {
                var now = DateTime.UtcNow;
                if (!account.Assets.TryGetValue(assetName, out var asset))
                {
                    asset = new Asset { Name = assetName, Created = now };
                    account.Assets[assetName] = asset;
                }
                // Without a container the service names one after the asset.
                asset.Container = string.IsNullOrEmpty(parameters.Container) ? asset.Container ?? "asset-" + assetName : parameters.Container;
                asset.StorageAccountName = parameters.StorageAccountName ?? asset.StorageAccountName;
                asset.LastModified = now;
                AttachedStorage.Save(account.Key, asset);
                return asset;
            }
        }

        public Task<Asset> CreateOrUpdateAsync(string resourceGroupName, string accountName, string assetName, Asset parameters, CancellationToken cancellationToken = default)
            => Task.FromResult(CreateOrUpdate(resourceGroupName, accountName, assetName, parameters));

        public void Delete(string resourceGroupName, string accountName, string assetName)
        {
            var account = Client.GetAccount(resourceGroupName, accountName);
            lock (account.Sync)
            {
                if (account.Assets.TryGetValue(assetName, out var asset))
                {
                    AttachedStorage.GetContainer(asset)?.DeleteIfExists();
                }
                account.Assets.Remove(assetName);
                foreach (var key in account.Filters.Keys.Where(k => k.StartsWith(assetName + "/", StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    account.Filters.Remove(key);
                }
                foreach (var key in account.Locators.Where(l => string.Equals(l.Value.AssetName, assetName, StringComparison.OrdinalIgnoreCase)).Select(l => l.Key).ToList())
                {
                    account.Locators.Remove(key);
                }
            }
        }
    }

    public class JobsOperations : OperationsBase
    {
        internal JobsOperations(AzureMediaServicesClient client) : base(client)
        {
        }

        public Job Create(string resourceGroupName, string accountName, string transformName, string jobName, Job parameters)
        {
            var account = Client.GetAccount(resourceGroupName, accountName);
            lock (account.Sync)
            {
                if (!account.Transforms.ContainsKey(transformName))
                {
                    throw AzureMediaServicesClient.NotFound("Transform " + transformName);
                }
                var key = transformName + "/" + jobName;
                if (account.Jobs.ContainsKey(key))
                {
                    throw new ErrorResponseException(HttpStatusCode.Conflict, "Job " + jobName + " already exists");
                }
                foreach (var output in parameters.Outputs.OfType<JobOutputAsset>())
                {
                    if (!account.Assets.ContainsKey(output.AssetName))
                    {
                        throw AzureMediaServicesClient.NotFound("Output asset " + output.AssetName);
                    }
                }
                var now = DateTime.UtcNow;
                var job = new Job
                {
                    Name = jobName,
                    Input = parameters.Input,
                    Outputs = parameters.Outputs,
                    State = JobState.Queued,
                    Created = now,
                    LastModified = now
                };
                account.Jobs[key] = job;
                return job;
            }
        }

        public Job Get(string resourceGroupName, string accountName, string transformName, string jobName)
        {
            var account = Client.GetAccount(resourceGroupName, accountName);
            lock (account.Sync)
            {
                return account.Jobs.TryGetValue(transformName + "/" + jobName, out var job) ? job : throw AzureMediaServicesClient.NotFound("Job " + jobName);
            }
        }

        public void CancelJob(string resourceGroupName, string accountName, string transformName, string jobName)
        {
            var job = Get(resourceGroupName, accountName, transformName, jobName);
            lock (Client.GetAccount(resourceGroupName, accountName).Sync)
            {
                if (job.State == JobState.Queued || job.State == JobState.Scheduled || job.State == JobState.Processing)
                {
                    job.State = JobState.Canceled;
                    job.EndTime = job.LastModified = DateTime.UtcNow;
                    foreach (var output in job.Outputs)
                    {
                        output.State = JobState.Canceled;
                    }
                }
            }
        }
    }

    public class TransformsOperations : OperationsBase
    {
        internal TransformsOperations(AzureMediaServicesClient client) : base(client)
        {
        }

        public Transform CreateOrUpdate(string resourceGroupName, string accountName, string transformName, IList<TransformOutput> outputs)
        {
            if (outputs == null || outputs.Count == 0)
            {
                throw new ValidationException("A transform needs at least one output");
            }
            var account = Client.GetAccount(resourceGroupName, accountName);
            lock (account.Sync)
            {
                var now = DateTime.UtcNow;
                if (!account.Transforms.TryGetValue(transformName, out var transform))
                {
                    transform = new Transform { Name = transformName, Created = now };
                    account.Transforms[transformName] = transform;
                }
                transform.Outputs = outputs;
                transform.LastModified = now;
                return transform;
            }
        }

        public IPage<Transform> List(string resourceGroupName, string accountName, ODataQuery<Transform> odataQuery = null)
        {
            var account = Client.GetAccount(resourceGroupName, accountName);
            lock (account.Sync)
            {
                IEnumerable<Transform> list = account.Transforms.Values;
                if (odataQuery?.OrderBy == "properties/lastModified desc")
                {
                    list = list.OrderByDescending(t => t.LastModified);
                }
                else if (odataQuery?.OrderBy != null)
                {
                    throw new ValidationException("Unsupported $orderby " + odataQuery.OrderBy);
                }
                return new Page<Transform>(list.ToList());
            }
        }

        public Task<IPage<Transform>> ListAsync(string resourceGroupName, string accountName, ODataQuery<Transform> odataQuery = null, CancellationToken cancellationToken = default)
            => Task.FromResult(List(resourceGroupName, accountName, odataQuery));

        // Every list fits one page, so there is never a next page to fetch.
        public IPage<Transform> ListNext(string nextPageLink) => throw AzureMediaServicesClient.NotFound("Page " + nextPageLink);

        public Task<IPage<Transform>> ListNextAsync(string nextPageLink, CancellationToken cancellationToken = default) => Task.FromResult(ListNext(nextPageLink));

        public void Delete(string resourceGroupName, string accountName, string transformName)
        {
            var account = Client.GetAccount(resourceGroupName, accountName);
            lock (account.Sync)
            {
                account.Transforms.Remove(transformName);
                foreach (var key in account.Jobs.Keys.Where(k => k.StartsWith(transformName + "/", StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    account.Jobs.Remove(key);
                }
            }
        }
    }

    public class StreamingEndpointsOperations : OperationsBase
    {
        internal StreamingEndpointsOperations(AzureMediaServicesClient client) : base(client)
        {
        }

        public Task<IPage<StreamingEndpoint>> ListAsync(string resourceGroupName, string accountName, CancellationToken cancellationToken = default)
        {
            var account = Client.GetAccount(resourceGroupName, accountName);
            lock (account.Sync)
            {
                return Task.FromResult<IPage<StreamingEndpoint>>(new Page<StreamingEndpoint>(account.StreamingEndpoints.ToList()));
            }
        }

        public Task<IPage<StreamingEndpoint>> ListNextAsync(string nextPageLink, CancellationToken cancellationToken = default)
            => throw AzureMediaServicesClient.NotFound("Page " + nextPageLink);
    }

    public class StreamingLocatorsOperations : OperationsBase
    {
        internal StreamingLocatorsOperations(AzureMediaServicesClient client) : base(client)
        {
        }

        public StreamingLocator Get(string resourceGroupName, string accountName, string streamingLocatorName)
        {
            var account = Client.GetAccount(resourceGroupName, accountName);
            lock (account.Sync)
            {
                return account.Locators.TryGetValue(streamingLocatorName, out var locator) ? locator : throw AzureMediaServicesClient.NotFound("Streaming locator " + streamingLocatorName);
            }
        }

        public StreamingLocator Create(string resourceGroupName, string accountName, string streamingLocatorName, StreamingLocator parameters)
        {
            var account = Client.GetAccount(resourceGroupName, accountName);
            lock (account.Sync)
            {
                if (!account.Assets.ContainsKey(parameters.AssetName))
                {
                    throw AzureMediaServicesClient.NotFound("Asset " + parameters.AssetName);
                }
                foreach (var filter in parameters.Filters ?? new List<string>())
                {
                    if (!account.Filters.ContainsKey(parameters.AssetName + "/" + filter))
                    {
                        throw AzureMediaServicesClient.NotFound("Asset filter " + filter);
                    }
                }
                if (account.Locators.ContainsKey(streamingLocatorName))
                {
                    throw new ErrorResponseException(HttpStatusCode.Conflict, "Streaming locator " + streamingLocatorName + " already exists");
                }
                var locator = new StreamingLocator(parameters.AssetName, parameters.StreamingPolicyName)
                {
                    Name = streamingLocatorName,
                    StreamingLocatorId = parameters.StreamingLocatorId ?? Guid.NewGuid(),
                    Filters = parameters.Filters
                };
                account.Locators[streamingLocatorName] = locator;
                return locator;
            }
        }

        /// <summary>
        /// Paths relative to the streaming endpoint: /{locator id}/{asset}.ism/manifest plus the format
        /// suffix of each protocol, and the locator's filters.
        /// </summary>
        public ListPathsResponse ListPaths(string resourceGroupName, string accountName, string streamingLocatorName)
        {
            var locator = Get(resourceGroupName, accountName, streamingLocatorName);
            var manifest = "/" + locator.StreamingLocatorId + "/" + locator.AssetName + ".ism/manifest";
            var filter = locator.Filters != null && locator.Filters.Count > 0 ? "filter=" + string.Join(";", locator.Filters) : null;
            string Path(string format) => manifest + (format == null && filter == null ? "" : "(" + string.Join(",", new[] { format, filter }.Where(s => s != null)) + ")");
            return new ListPathsResponse
            {
                StreamingPaths = new List<StreamingPath>
                {
                    new StreamingPath { StreamingProtocol = StreamingPolicyStreamingProtocol.Hls, Paths = new List<string> { Path("format=m3u8-aapl") } },
                    new StreamingPath { StreamingProtocol = StreamingPolicyStreamingProtocol.Dash, Paths = new List<string> { Path("format=mpd-time-csf") } },
                    new StreamingPath { StreamingProtocol = StreamingPolicyStreamingProtocol.SmoothStreaming, Paths = new List<string> { Path(null) } }
                },
                DownloadPaths = new List<string>()
            };
        }
    }

    public class AssetFiltersOperations : OperationsBase
    {
        internal AssetFiltersOperations(AzureMediaServicesClient client) : base(client)
        {
        }

        public AssetFilter Get(string resourceGroupName, string accountName, string assetName, string filterName)
        {
            var account = Client.GetAccount(resourceGroupName, accountName);
            lock (account.Sync)
            {
                return account.Filters.TryGetValue(assetName + "/" + filterName, out var filter) ? filter : throw AzureMediaServicesClient.NotFound("Asset filter " + filterName);
            }
        }

        public AssetFilter CreateOrUpdate(string resourceGroupName, string accountName, string assetName, string filterName, AssetFilter parameters)
        {
            var account = Client.GetAccount(resourceGroupName, accountName);
            lock (account.Sync)
            {
                if (!account.Assets.ContainsKey(assetName))
                {
                    throw AzureMediaServicesClient.NotFound("Asset " + assetName);
                }
                var filter = new AssetFilter { Name = filterName, PresentationTimeRange = parameters.PresentationTimeRange };
                account.Filters[assetName + "/" + filterName] = filter;
                return filter;
            }
        }
    }

    public class MediaservicesOperations : OperationsBase
    {
        internal MediaservicesOperations(AzureMediaServicesClient client) : base(client)
        {
        }

        public MediaService Get(string resourceGroupName, string accountName)
        {
            var account = Client.GetAccount(resourceGroupName, accountName);
            return new MediaService { Name = account.Name };
        }
    }
}
