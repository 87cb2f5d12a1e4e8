using QuasaRo.Core.Lantavan.Play;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Lib.Collections;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Common.Serialization;
using QuasaRo.Core.Azure;
using QuasaRo.Core.AzureMediaServices.Vtt;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Exceptions;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Conversion;
using Valnomex.Azure;
using Microsoft.Azure.Management.Media;
using Microsoft.Azure.Management.Media.Models;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.Rest.Azure;
using Microsoft.Rest.Azure.Authentication;
using Microsoft.Rest.Azure.OData;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Asset = Microsoft.Azure.Management.Media.Models.Asset;

namespace QuasaRo.Core.AzureMediaServices
{
    /// <summary>
    /// Handles all the operations on the Azure MediaService. 
    /// This includes converting Assets, 
    /// </summary>
    [CLSCompliant(false)]
    public sealed class MediaServiceHelperV3 : IDisposable
    {
        /// <summary>
        /// The logger
        /// </summary>
        public static readonly ILog Log = LogManager.GetLogger(typeof(MediaServiceHelperV3));

        /// <summary>
        /// The credentials used to access the storage account.
        /// </summary>
        public StorageCredentials StorageCredentials { get; private set; }

        /// <summary>
        /// The asset prefix to use when naming the assets.
        /// </summary>
        public string AssetPrefix { get; private set; }

        /// <summary>
        /// AMS V3 Client.
        /// </summary>
        public AzureMediaServicesClient Client { get; private set; }

        /// <summary>
        /// The Azure Media Services account.
        /// </summary>
        public AzureResource MediaServiceId { get; private set; }

        /// <summary>
        /// Options to which the default straming endpoint to use.
        /// </summary>
        public StreamingEndpoint DefaultStreamingEndpoint { get; private set; }

        /// <summary>
        /// See <see cref="MediaServiceConfiguration.StreamingEndpointHostname"/>
        /// </summary>
        public string StreamingEndpointHostname { get; private set; }

        private readonly Lazy<CloudBlobClient> _storageClientLazy;

        /// <summary>
        /// A cloud blob client to interract with the storage.
        /// </summary>
        private CloudBlobClient StorageClient => _storageClientLazy.Value;

        /// <summary>
        /// Tier of the media service
        /// </summary>
        public VideoServiceTier Tier { get; private set; }

        /// <summary>
        /// Instances are only built through Create or CreateAsync.
        /// </summary>
        private MediaServiceHelperV3()
        {
            // The factory lambda defers reading StorageCredentials until first use. The
            // constructor runs before the object initializer in CreateAsync assigns the
            // credentials, so reading them here directly would see null. The account is created
            // with HTTPS endpoints.
            _storageClientLazy = new Lazy<CloudBlobClient>(() => GetStorageAccount(StorageCredentials).CreateCloudBlobClient());
        }

        /// <summary>
        /// The account of the "AzureStorage" connection string is reached at that string's endpoints (as
        /// AzureStorageBlob does), any other account at its public HTTPS endpoints.
        /// </summary>
        private static CloudStorageAccount GetStorageAccount(StorageCredentials storageCredentials)
        {
            var connectionString = QuasaRo.Abstractions.ConnectionStringUtil.GetConnectionString(AzureStorageBlob.AzureStorageConnectionStringName);
            if (!string.IsNullOrWhiteSpace(connectionString))
            {
                var defaultAccount = CloudStorageAccount.Parse(connectionString);
                if (defaultAccount.Credentials.AccountName == storageCredentials.AccountName)
                {
                    return new CloudStorageAccount(storageCredentials, defaultAccount.BlobStorageUri, defaultAccount.QueueStorageUri, defaultAccount.TableStorageUri, defaultAccount.FileStorageUri);
                }
            }
            return new CloudStorageAccount(storageCredentials, true);
        }

        /// <summary>
        /// Creates a new instance of MediaServiceHelper by using the provided config.
        /// The process is first to authenticate with AAD and then get an access token for the Media Service.
        /// </summary>
        /// <param name="config">The master configuration</param>
        /// <returns></returns>
        public static MediaServiceHelperV3 Create(MediaServiceConfiguration config)
        {
            // Blocks on the async factory, so failures surface wrapped in an AggregateException.
            // The awaits in CreateAsync use ConfigureAwait(false), which keeps this blocking wait
            // from needing the caller's synchronization context.
            using (Task<MediaServiceHelperV3> task = CreateAsync(config))
            {
                return task.Result;
            }
        }

        /// <summary>
        /// Gets the amount of video hours available
        /// and defined by the settings on QuasaRo
        /// </summary>
        /// <returns></returns>
        public int MaxAvailableHours()
        {
            // An unrecognised tier contributes no base hours, so only the extra hours count. For
            // example, Standard with 20 extra hours gives 100.
            int baseHours = 0;

            switch (Tier)
            {
                case VideoServiceTier.Free:
                    baseHours = 1;
                    break;
                case VideoServiceTier.Basic:
                    baseHours = 40;
                    break;
                case VideoServiceTier.Standard:
                    baseHours = 80;
                    break;
                case VideoServiceTier.Premium:
                    baseHours = 100;
                    break;
            }
            
            return ExtraVideoHours + baseHours;
        }

        /// <summary>
        /// Creates a new instance of MediaServiceHelper.
        /// The process is first to authenticate with AAD and then get an access token for the Media Service.
        /// </summary>
        /// <returns></returns>
        public static async Task<MediaServiceHelperV3> CreateAsync(MediaServiceConfiguration config)
        {
            // A non-blank prefix is trimmed and gets a trailing "-". For example, " site " becomes
            // "site-". Without a storage account name, the default storage credentials are used.
            var helper = new MediaServiceHelperV3
            {
                AssetPrefix = !string.IsNullOrWhiteSpace(config.AssetPrefix)
                    ? config.AssetPrefix.Trim() + "-"
                    : "",
                StorageCredentials = string.IsNullOrWhiteSpace(config.StorageAccountName)
                    ? AzureStorageBlob.DefaultStorageCredentials
                    : new StorageCredentials(config.StorageAccountName, config.StorageKey),

                MediaServiceId = AzureResource.Parse(config.MediaServiceId),
                StreamingEndpointHostname = config.StreamingEndpointHostname,
                Tier = config.Tier,
                ExtraVideoHours = config.ExtraHours

            };
            

            var credentials = new ClientCredential(config.ClientId, config.ClientSecret);

            // The tenant comes from the parsed media service id, and the login uses the client
            // secret without user interaction.
            var serviceCredentials =
                await ApplicationTokenProvider.LoginSilentAsync(helper.MediaServiceId.TenantId, credentials,
                        ActiveDirectoryServiceSettings.Azure)
                    .ConfigureAwait(false);

            helper.Client = new AzureMediaServicesClient(serviceCredentials)
            {
                SubscriptionId = helper.MediaServiceId.SubscriptionId
            };

            // This is null when the account has no endpoint named "default".
            helper.DefaultStreamingEndpoint = await helper.GetStreamingEndpointAsync("default").ConfigureAwait(false);

          

            return helper;
        }


        /// <summary>
        /// Gets or sets the extra video hours
        /// </summary>
        private int ExtraVideoHours { get; set; }

        #region Internal resources

        private async Task<StreamingEndpoint> GetStreamingEndpointAsync(string name)
        {
            // All pages are walked, and names match case-insensitively. The result is null when no
            // endpoint matches.
            var list = await Client.StreamingEndpoints.ListAsync(MediaServiceId.ResourceGroup, MediaServiceId.Name).ConfigureAwait(false);
            while (true)
            {
                foreach (var item in list)
                {
                    if (string.Equals(item.Name, name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return item;
                    }
                }

                if (list.NextPageLink == null)
                {
                    break;
                }

                list = await Client.StreamingEndpoints.ListNextAsync(list.NextPageLink).ConfigureAwait(false);
            }

            return null;
        }

        #endregion

        #region Asset/Job/Streaming

        /// <summary>
        /// Submits a job to the service to transform and save result in a new asset.
        /// </summary>
        /// <param name="assetName">The name of the input asset.</param>
        /// <param name="info">Info describing which configuration to run and where to store the result</param>
        /// <returns></returns>
        public JobInfo SubmitJob(string assetName, TransformInfo info)
        {

            // The output asset name also drives the job name and the container, so it is required.
            if (string.IsNullOrWhiteSpace(info.OutputAssetName))
            {
                throw new ArgumentException("You must specify TransformInfo.OutputAssetName");
            }

            try
            {
                Asset inputAsset = GetAsset(assetName);
                if (inputAsset == null)
                {
                    throw new QuasaRoConversionException("Cannot find asset named " + assetName);
                }

                string outputAssetName = info.OutputAssetName;
                string transformName = info.Transform.Name;
                // The job name is derived from the output asset, so one output asset maps to one
                // job name under the transform.
                string jobName = "Encode-" + info.OutputAssetName;

                // create output Asset

                var outputAsset = new Asset
                {
                    Container = outputAssetName,
                    StorageAccountName = StorageCredentials.AccountName
                };
                // CreateOrUpdate reuses an asset that already has this name. The asset name is
                // also its container name, which is why callers pass lowercased names.
                outputAsset = Client.Assets.CreateOrUpdate(MediaServiceId.ResourceGroup, MediaServiceId.Name, outputAssetName, outputAsset);


                // Prepare Job Input

                var jobInputAsset = new JobInputAsset(assetName: inputAsset.Name);
                var jobInputs = new List<JobInput> { jobInputAsset };

                if (info.Config.ExtraInputResources != null)
                {
                    foreach (var inputResource in info.Config.ExtraInputResources)
                    {
                        // Each extra input is uploaded only when no blob of that name exists yet.
                        // Content that changes under the same name is not uploaded again.
                        var container = StorageClient.GetContainerReference(inputResource.ContainerName);
                        container.CreateIfNotExists();

                        var blob = container.GetBlockBlobReference(inputResource.Name);
                        

                        if(blob.Exists() == false){ 
                            using (var inputStream = inputResource.StreamContent.OpenStream())
                            {
                                using (var fileStream = blob.OpenWrite())
                                {
                                    IOUtil.CopyStream(inputStream, fileStream);

                                }
                            }

                        }

                        // The service gets read-only HTTP access through a SAS URL that expires
                        // after 6 hours, so it must fetch the file within that window.
                        var readonlyToken = blob.GetSharedAccessSignatureUri(SharedAccessBlobPermissions.Read, timeUntilExpiry: TimeSpan.FromHours(6));

                        var jobInput = new JobInputHttp(files: new List<string>{ readonlyToken.ToString() } , label : inputResource.JobInputLabel);

                        jobInputs.Add(jobInput);
                    }
                }

                // Create the Job & assign the input asset.
                var job = new Job
                {
                    Input = new JobInputs(jobInputs),
                    Outputs = new List<JobOutput> {
                        new JobOutputAsset(assetName : outputAsset.Name)
                    }

                };
                job = Client.Jobs.Create(MediaServiceId.ResourceGroup, MediaServiceId.Name, transformName, jobName, job);

                return new JobInfo
                {
                    Name = job.Name,
                    Transform = transformName,
                };
            }
            catch (ErrorResponseException e)
            {
                // The service's error body becomes the exception message.
                throw new QuasaRoConversionException(e.Response.Content, e);
            }
        }

        /// <summary>
        /// Gets the asset with the specified name or <code>null</code> if there is no asset with that name.
        /// </summary>
        /// <param name="assetName">The name of the asset.</param>
        /// <returns></returns>
        public Asset GetAsset(string assetName)
        {
            try
            {
                return Client.Assets.Get(MediaServiceId.ResourceGroup, MediaServiceId.Name, assetName);
            }
            catch (ErrorResponseException cce)
            {
                // Only 404 maps to null; any other service error is rethrown.
                if (cce.Response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return null;
                }

                throw;
            }
        }

        /// <summary>
        /// Reads an asset from the media service
        /// </summary>
        /// <param name="assetName">Name of the encoded asset</param>
        /// <param name="blobName">Name of the main file in the asset to read</param>
        /// <param name="reference">The reference to the content</param>
        /// <param name="parameters">The params for the media content.</param>
        /// <returns></returns>
        public MediaContent ReadAssetPrimaryContent(string assetName, string blobName, DbMediaContentReference reference, MediaContentRequestParameters parameters)
        {
            if (assetName == null)
            {
                throw new ArgumentNullException("assetName");
            }

            if (blobName == null)
            {
                throw new ArgumentNullException("blobName");
            }

            Asset mediaAsset = GetAsset(assetName);
            if (mediaAsset == null)
            {
                throw new QuasaRoCoreException("Asset " + assetName + " was not found in media service");
            }

            string containerName = mediaAsset.Container;


            //Check if the asset is not in the same storage account.
            //We currently don't support it. The streaming endpoint would need to be 
            //configured with a new storage account through Azure APIs.
            if (!String.Equals(mediaAsset.StorageAccountName, StorageCredentials.AccountName, StringComparison.CurrentCultureIgnoreCase))
            {
                throw new QuasaRoCoreException("Asset " + mediaAsset.Name + " is stored in another account than the current configured one " + StorageCredentials.AccountName + ". Cannot access storage.");
            }

            var azureStorageBlob = new AzureStorageBlob(containerName, StorageCredentials);
            IMediaContentSource contentSource;

            // SAS requests return a redirect URL only. They never consult or fill the local cache.
            if (parameters.RequestFormat == MediaContentRequestFormat.UriWithSasToken)
            {
                if (parameters.SasTokenDuration <= 0)
                {
                    throw new ArgumentException("SasTokenDuration must be greater than zero for UriWithSasToken requests.", "parameters");
                }

                Uri tokenUri = azureStorageBlob.GetBlobWithSasUri(blobName, parameters.SasTokenDuration);
                return new ExternalMediaContent(reference)
                {
                    RedirectUrl = tokenUri.ToString()
                };
            }


            // The local cache is checked first, keyed by reference and byte range.
            contentSource = LocalContentCache.Instance.GetContentSource(reference, parameters.Offset, parameters.Length);

            if (contentSource == null)
            {
                // Only CachedStream requests download into the cache. If that yields nothing, a
                // direct range read follows.
                if (parameters.RequestFormat == MediaContentRequestFormat.CachedStream)
                {
                    contentSource = azureStorageBlob.ReadOrDownloadCachedBlob(blobName, reference);
                }

                if (contentSource == null)
                {
                    // Range reads may redirect for every format except CachedStream, which needs
                    // the bytes streamed.
                    bool preferToRedirect = parameters.RequestFormat != MediaContentRequestFormat.CachedStream;
                    contentSource = azureStorageBlob.GetBlobRange(blobName, parameters.Offset, parameters.Length, allowExternalUriRanges: preferToRedirect);
                }
            }

            return new MediaServiceAssetContent(reference, contentSource);
        }

        /// <summary>
        /// Gets information about the specified job
        /// </summary>
        /// <param name="jobInfo">The info about the job</param>
        /// <returns>The job or <code>null</code> if no such job was found.</returns>
        public Job GetJob(JobInfo jobInfo)
        {
            try
            {
                // A null JobInfo and a 404 from the service both return null.
                if (jobInfo == null)
                {
                    return null;
                }

                return Client.Jobs.Get(MediaServiceId.ResourceGroup, MediaServiceId.Name, jobInfo.Transform, jobInfo.Name);
            }
            catch (ErrorResponseException cce)
            {
                if (cce.Response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return null;
                }
                throw;
            }
        }

        #endregion

        #region Transforms

        /// <summary>
        /// Gets all the transforms available on the media service
        /// </summary>
        /// <returns>A list with all the AMS v3 Transform objects</returns>
        public async Task<IList<Transform>> GetTransformsAsync()
        {


            var transformList = new List<Transform>();

            // Follows NextPageLink until the last page so every transform is returned.
            var resp = await Client.Transforms
                .ListAsync(MediaServiceId.ResourceGroup, MediaServiceId.Name).ConfigureAwait(false);

            while (true)
            {
                transformList.AddRange(resp);
                if (resp.NextPageLink == null)
                {
                    break;
                }
                resp = await Client.Transforms.ListNextAsync(resp.NextPageLink).ConfigureAwait(false); ;
            }

            return transformList;
        }

        /// <summary>
        /// Gets a transform by name. If that transform does not exist, this method will create one for you
        /// </summary>
        /// <param name="config">Configuration of the transform to use. Includes all the TransformOutputs</param>
        /// <returns></returns>
        public TransformInfo GetTransform(TransformConfig config)
        {

            var res = new TransformInfo { Config = config };

            try
            {
                res.Transform = Client.Transforms.CreateOrUpdate(MediaServiceId.ResourceGroup, MediaServiceId.Name, config.Name, config.Outputs);
            }
            catch
            {
                // Any failure on the first attempt, of any exception type, triggers pruning to at
                // most 50 transforms and exactly one retry. Only an ErrorResponseException from
                // the retry is wrapped; other exceptions propagate as they are.
                EnsureMaxNoOfTransforms(50);

                try
                {
                    res.Transform = Client.Transforms.CreateOrUpdate(MediaServiceId.ResourceGroup, MediaServiceId.Name, config.Name, config.Outputs);
                }
                catch (ErrorResponseException e)
                {
                    throw new QuasaRoConversionException(e.Message + "\n" + e.Response.Content, e);
                }
            }


            return res;
        }

        /// <summary>
        /// Ensures that there aren't more than a specified number of transforms on the media service. 
        /// </summary>
        /// <param name="limit">The max  number of transforms.</param>
        private void EnsureMaxNoOfTransforms(int limit)
        {
            try
            {
                var transforms = new List<Transform>();
                var odataQuery = new ODataQuery<Transform> { OrderBy = "properties/lastModified desc" };
                var res = Client.Transforms.List(MediaServiceId.ResourceGroup, MediaServiceId.Name, odataQuery);

                while (true)
                {
                    transforms.AddRange(res);
                    if (res.NextPageLink == null)
                    {
                        break;
                    }
                    res = Client.Transforms.ListNext(res.NextPageLink);
                }

                // Nothing is deleted while the count is at or below the limit.
                if (transforms.Count <= limit)
                {
                    return;
                }

                // The server returns newest first, but the list is reordered oldest first here, so
                // the Count - limit least recently modified transforms are deleted. For example,
                // 53 transforms with a limit of 50 delete the 3 oldest. An existing transform with
                // the name being created can be among them, and the retry then recreates it.
                var transformsToRemove = transforms.OrderBy(t => t.LastModified)
                    .Take(transforms.Count - limit);

                foreach (var transform in transformsToRemove)
                {
                    Client.Transforms.Delete(MediaServiceId.ResourceGroup, MediaServiceId.Name, transform.Name);
                }
            }
            catch (ErrorResponseException e)
            {
                throw new QuasaRoConversionException(e.Message + "\n" + e.Response.Content, e);
            }
        }

        /// <summary>
        /// Generates a asset name based on an existing content.
        /// </summary>
        /// <param name="content">The dbcontent.</param>
        /// <returns></returns>
        public string GenerateAssetName(MediaContent content)
        {
            // For example, prefix "site-" and reference id 42 give "site-42". An empty prefix
            // gives the id alone.
            return AssetPrefix + content.MediaContentReferenceId;
        }

        /// <summary>
        /// Gets or creates a new streaming locator for an asset.
        /// To be able to stream a locator must be created for an asset.
        /// It would then be possible to retrieve the url of the video by requesting the list of paths using ListPaths.
        /// </summary>
        /// <param name="assetName">Name of the asset to streamline</param>
        /// <param name="filter">A filter to apply when accessing the asset, if any</param>
        /// <returns></returns>
        public StreamingLocator EnsureStreamingLocator(string assetName, string filter = null)
        {
            try
            {
                /*
                 * Locator name has correct suffix, but prefix can't be specified
                */
                string locatorName = "locator_" + assetName;
                // Each asset and filter pair maps to one locator name, so repeated calls reuse the
                // same locator. For example, asset "a" with filter "trim_0-3000" gives
                // "locator_a_trim_0-3000".
                if (filter != null)
                {
                    locatorName = locatorName + "_" + filter;
                }

                StreamingLocator locator = null;
                try
                {
                    locator = Client.StreamingLocators.Get(MediaServiceId.ResourceGroup, MediaServiceId.Name, locatorName);
                }
                catch (ErrorResponseException cce)
                {
                    if (cce.Response.StatusCode != System.Net.HttpStatusCode.NotFound)
                    {
                        throw;
                    }
                }

                // An existing locator is returned as is; its policy and filters are not checked
                // again.
                if (locator != null)
                {
                    return locator;
                }

                // Clear streaming only, with no content protection. The filter is attached only
                // when the locator is created.
                locator = new StreamingLocator(assetName: assetName, streamingPolicyName: PredefinedStreamingPolicy.ClearStreamingOnly);

                if (filter != null)
                {
                    locator.Filters = new List<string> { filter };
                }

                locator = Client.StreamingLocators.Create(MediaServiceId.ResourceGroup, MediaServiceId.Name, locatorName, locator);


                return locator;
            }
            catch (ErrorResponseException e)
            {
                throw new QuasaRoConversionException(e.Response.Content, e);
            }
        }

        /// <summary>
        /// Gets or creates (if none exists) a filter for a specific trim effect
        /// </summary>
        /// <param name="assetName"></param>
        /// <param name="trim"></param>
        /// <returns></returns>
        public AssetFilter GetTrimFilter(string assetName, TrimEffect trim)
        {
            try
            {
                // No filter is needed when there is no trim, or when it neither starts after zero
                // nor has a real stop (0 or less, or Double.MaxValue means open-ended).
                if (trim == null || (trim.Start <= 0 && (trim.Stop <= 0 || trim.Stop >= Double.MaxValue)))
                {
                    return null;
                }

                // Trim bounds are in seconds and are rounded to hundredths, with midpoints rounded
                // away from zero. For example, Start 12.345 gives 1235 and Stop 30 gives 3000, so
                // the filter is named "trim_1235-3000". Trims that round to the same hundredth
                // share one filter.
                var trimStart = (long)Math.Round(trim.Start * 100, 0, MidpointRounding.AwayFromZero);
                bool openEnded = trim.Stop <= 0 || trim.Stop >= Double.MaxValue;
                var trimStop = openEnded ? 0 : (long)Math.Round(trim.Stop * 100, 0, MidpointRounding.AwayFromZero);
                var presentationFilterName = $"trim_{trimStart}-{trimStop}";
                AssetFilter presentationFilter = null;

                try
                {
                    presentationFilter = Client.AssetFilters.Get(MediaServiceId.ResourceGroup, MediaServiceId.Name, assetName, presentationFilterName);
                }
                catch (ErrorResponseException cce)
                {
                    if (cce.Response.StatusCode != System.Net.HttpStatusCode.NotFound)
                    {
                        throw;
                    }
                }


                if (presentationFilter != null)
                {
                    return presentationFilter;
                }

                // Timescale 10000 means ticks of 1/10000 s, and hundredths times 100 give those
                // ticks. For example, 1235 * 100 = 123500 ticks, which is 12.35 s. A filter found
                // under the same name is returned unchanged, so its range is fixed once it is
                // created.
                presentationFilter = new AssetFilter
                {
                    PresentationTimeRange = new PresentationTimeRange
                    {
                        Timescale = 10000,
                        //Timestamp ticks are currently in 100ns but this only allows for 10000 without precisison loss
                        StartTimestamp = trimStart * 100,
                        EndTimestamp = openEnded ? (long?)null : trimStop * 100
                    }
                };

                presentationFilter = Client.AssetFilters.CreateOrUpdate(MediaServiceId.ResourceGroup, MediaServiceId.Name, assetName, presentationFilterName, presentationFilter);

                return presentationFilter;
            }
            catch (ErrorResponseException e)
            {
                throw new QuasaRoConversionException(e.Response.Content, e);
            }
        }

        /// <summary>
        /// Gets the url of a streaming endpoint for the specified asset 
        /// </summary>
        /// <param name="assetName">Name of asset </param>
        /// <param name="filter">The filter to use, or <code>null</code></param>
        /// <returns>Streaming url</returns>
        public string GetLocatorUrl(string assetName, string filter = null)
        {

            StreamingLocator locator = EnsureStreamingLocator(assetName, filter);

            var path = Client.StreamingLocators.ListPaths(MediaServiceId.ResourceGroup, MediaServiceId.Name, locator.Name);

            // Only the Smooth Streaming path is used, and its first entry is returned. An asset
            // without one throws.
            var streamingPathInfo = path.StreamingPaths.FirstOrDefault(s => s.StreamingProtocol == StreamingPolicyStreamingProtocol.SmoothStreaming);

            if (streamingPathInfo == null)
            {
                throw new ApplicationException("No streaming path was found");
            }

            return streamingPathInfo.Paths[0];
        }

        /// <summary>
        /// Gets a "final" URL to use when streaming a video
        /// </summary>
        /// <param name="locatorUrl">The locator url you received from GetLocatorUrl</param>
        /// <returns></returns>
        public string BuildStreamingUrl(string locatorUrl)
        {
            if (String.IsNullOrEmpty(locatorUrl))
            {
                throw new ArgumentNullException("locatorUrl");
            }

            //Host was detected from HttpRequest so host is specified. Remove it and build URL with host and proper scheme
            if (!locatorUrl.StartsWith("/"))
            {
                Uri uri;
                if (Uri.TryCreate(locatorUrl, UriKind.RelativeOrAbsolute, out uri) == false)
                {
                    throw new ArgumentException("Cannot parse locatorUrl '" + locatorUrl + "'");
                }
                locatorUrl = uri.AbsolutePath;

            }

            // With the https scheme and no port set, the default port is left out of the result.
            var streamingEndpointHost = new UriBuilder
            {
                Scheme = "https",
                Host = StreamingEndpointHostname,
                Path = locatorUrl
            };
            return streamingEndpointHost.ToString();
        }
        #endregion

        #region Storage resources

        /// <summary>
        /// Synchronously copies a blob from outside of the AMS to a blob in a new asset generated by the AMS.
        /// </summary>
        /// <param name="sourceBlob">The source blob.</param>
        /// <param name="targetAssetName">Name of the target asset.</param>
        /// <returns>The name of the blob which contains the content in the asset</returns>
        public MediaServiceStorageValue CreateAssetFromBlob(CloudBlockBlob sourceBlob, string targetAssetName)
        {
            // Blocking wrapper; exceptions arrive wrapped in an AggregateException.
            using (Task<MediaServiceStorageValue> task = CreateAssetFromBlobAsync(sourceBlob, targetAssetName, CancellationToken.None))
            {
                return task.Result;
            }
        }

        /// <summary>
        /// Verifies if an asset containing the location was already uploaded and if not, it then copies the blob to an asset. 
        /// </summary>
        /// <param name="sourceBlob">The blob in the main blob container.</param>
        /// <param name="asset">The asset where the blob will be/is saved</param>
        /// <returns>The name of the blob which contains the content in the asset</returns>
        public MediaServiceStorageValue VerifyAlreadyUploadedAssetFromBlob(CloudBlockBlob sourceBlob, Asset asset)
        {
            // Blocking wrapper; exceptions arrive wrapped in an AggregateException.
            using (Task<MediaServiceStorageValue> task = VerifyAlreadyUploadedAssetFromBlobAsync(sourceBlob, asset, CancellationToken.None))
            {
                return task.Result;
            }
        }

        /// <summary>
        /// Verifies if a copy of the blob has already been uploaded to the provided asset and if not, it copies it. 
        /// </summary>
        /// <param name="sourceBlob">The blob in the main blob container.</param>
        /// <param name="asset">The asset where the blob will be/is saved</param>
        /// <returns>The name of the blob which contains the content in the asset</returns>
        public async Task<MediaServiceStorageValue> VerifyAlreadyUploadedAssetFromBlobAsync(CloudBlockBlob sourceBlob, Asset asset, CancellationToken cancellationToken)
        {
            if (sourceBlob == null)
            {
                throw new ArgumentNullException("sourceBlob", "The source blob cannot be null.");
            }

            if (asset == null)
            {
                throw new ArgumentNullException("asset");
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Once the asset is created, the blob is copied to the destination blob container.
            CloudBlobContainer targetContainer = this.StorageClient.GetContainerReference(asset.Container);
            CloudBlockBlob targetBlob = targetContainer.GetBlockBlobReference(sourceBlob.Name);
            bool uploadBlob = false;
            if (targetBlob.Exists())
            {
                bool deleteBlob = false;
                //check if blocklist in blob item isnt the same..
                long sourceSize = sourceBlob.Properties.Length;
                long destinationSize = targetBlob.Properties.Length;
                if (destinationSize < sourceSize)
                {
                    deleteBlob = true;
                    uploadBlob = true;
                }
                else if (destinationSize > sourceSize)
                {
                    throw new QuasaRoCoreException($"Target blob in asset is larger ({destinationSize}) than the upload blob ({sourceSize}), aborting");
                }
                else
                {
                    //we have to compare checksum, might be different
                    await sourceBlob.FetchAttributesAsync(cancellationToken).ConfigureAwait(false);
                    await targetBlob.FetchAttributesAsync(cancellationToken).ConfigureAwait(false);

                    // With equal sizes, Content-MD5 decides. Two blobs that both lack an MD5
                    // compare equal, and no copy is made.
                    var sourceHash = sourceBlob.Properties.ContentMD5;

                    var targetHash = targetBlob.Properties.ContentMD5;

                    if (targetHash != sourceHash)
                    {
                        deleteBlob = true;
                        uploadBlob = true;
                    }
                }

                if (deleteBlob)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await targetBlob.DeleteAsync(cancellationToken).ConfigureAwait(false);

                }
            }
            else
            {
                uploadBlob = true;
            }


            cancellationToken.ThrowIfCancellationRequested();

            if (uploadBlob)
            {
                await CopyBlobAsync(sourceBlob, targetBlob, cancellationToken).ConfigureAwait(false);
            }

            return new MediaServiceStorageValue
            {
                AssetName = asset.Name,
                AssetBlobName = targetBlob.Name
            };
        }

        /// <summary>
        /// Asynchronously copies a blob from outside of the AMS to a blob in a new asset generated by the AMS.
        /// </summary>
        /// <param name="sourceBlob">The source blob.</param>
        /// <param name="targetAssetName">Name of the target asset.</param>
        /// <returns>
        /// A task that represents the asynchronous copy blob operation.
        /// The value of the TResult parameter contains a MediaServiceStorageValue.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">sourceBlob;The source blob cannot be null.</exception>
        public async Task<MediaServiceStorageValue> CreateAssetFromBlobAsync(CloudBlockBlob sourceBlob, string targetAssetName, CancellationToken cancellationToken)
        {
            if (sourceBlob == null)
            {
                throw new ArgumentNullException("sourceBlob", "The source blob cannot be null.");
            }

            // An empty asset name falls back to the source blob name.
            if (string.IsNullOrEmpty(targetAssetName))
            {
                targetAssetName = sourceBlob.Name;
            }

            var targetAsset = new Asset
            {
                StorageAccountName = StorageCredentials.AccountName,
                Container = targetAssetName
            };

            targetAsset = await this.Client.Assets.CreateOrUpdateAsync(MediaServiceId.ResourceGroup, MediaServiceId.Name, targetAssetName, targetAsset, cancellationToken).ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();

            // Obtain the asset by using the AMS client.
            var asset = await this.Client.Assets.GetAsync(MediaServiceId.ResourceGroup, MediaServiceId.Name, targetAsset.Name, cancellationToken).ConfigureAwait(false);

            // Once the asset is created, the blob is copied to the destination blob container.
            CloudBlobContainer targetContainer = this.StorageClient.GetContainerReference(asset.Container);

            CloudBlockBlob targetBlob = targetContainer.GetBlockBlobReference(sourceBlob.Name);

            await CopyBlobAsync(sourceBlob, targetBlob, cancellationToken).ConfigureAwait(false);

            return new MediaServiceStorageValue
            {
                AssetName = asset.Name,
                AssetBlobName = targetBlob.Name
            };
        }

        private static async Task CopyBlobAsync(CloudBlockBlob sourceBlob, CloudBlockBlob targetBlob, CancellationToken cancellationToken)
        {
            // This is a server-side copy. It is polled every 500 ms until it leaves Pending, and
            // only cancellation ends the wait early. Failed or Aborted ends in an
            // InvalidOperationException that carries the status.
            await targetBlob.StartCopyAsync(sourceBlob, cancellationToken).ConfigureAwait(false);

            while (targetBlob.CopyState.Status == CopyStatus.Pending)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken).ConfigureAwait(false);
                await targetBlob.FetchAttributesAsync(cancellationToken).ConfigureAwait(false);
            }

            if (targetBlob.CopyState.Status != CopyStatus.Success)
            {
                throw new InvalidOperationException(string.Format("Copy failed: {0}", targetBlob.CopyState.Status));
            }
        }

        /// <summary>
        /// Writes the content to an aux blob
        /// </summary>
        /// <param name="value">The value returned by CreateAssetFromBlob or existing value used to generate the conversion</param>
        /// <param name="content">The content</param>
        public void StoreAuxiliaryContent(MediaServiceStorageValue value, AuxiliaryContent content)
        {
            CloudBlockBlob auxBlob = GetAuxBlockBlob(value, content.Key);
            auxBlob.Properties.ContentType = content.ContentType;
            auxBlob.UploadFromByteArray(content.Data, 0, content.Data.Length);
        }

        /// <summary>
        /// Reads an existing aux blob
        /// </summary>
        /// <param name="value">The value returned by CreateAssetFromBlob or existing value used to generate the conversion</param>
        /// <param name="auxKey">The key to identify the blob</param>
        /// <returns>The content</returns>
        /// <exception cref="ContentNotFoundException">Throws if aux blob cannot be found</exception>
        public AuxiliaryContent ReadAuxiliaryContent(MediaServiceStorageValue value, string auxKey)
        {
            CloudBlockBlob auxBlob = GetAuxBlockBlob(value, auxKey);

            if (!auxBlob.Exists())
            {
                throw new ContentNotFoundException($"blob {auxBlob.Uri} was not found");
            }

            auxBlob.FetchAttributes();

            // The whole aux blob is buffered in memory, sized from the length fetched just above.
            var data = new byte[auxBlob.Properties.Length];
             auxBlob.DownloadToByteArray(data, 0);

            return new AuxiliaryContent
            {
                ContentType = auxBlob.Properties.ContentType,
                ETag = auxBlob.Properties.ETag,
                Properties = value.AuxiliaryProperties[auxKey],
                Data = data
            };
        }

        /// <summary>
        /// Deletes an existing aux blob
        /// </summary>
        /// <param name="value">The value returned by CreateAssetFromBlob or existing value used to generate the conversion</param>
        /// <param name="auxKey">The key to identify the blob</param>
        public void DeleteAuxiliaryContent(MediaServiceStorageValue value, string auxKey)
        {
            CloudBlockBlob auxBlob = GetAuxBlockBlob(value, auxKey);

            if (auxBlob.Exists())
            {
                auxBlob.Delete();
            }
        }

        /// <summary>
        /// Deletes the aux container on the storage for a specified value that was created using the asset.
        /// <paramref name="value"/> is a value Implementation specific value returned by CreateAssetFromBlob
        /// </summary>
        /// <param name="value">The value returned by CreateAssetFromBlob</param>
        /// 
        public void DeleteAuxiliaryContainer(MediaServiceStorageValue value)
        {
            CloudBlobContainer container = GetAuxiliaryBlobContainer(value);

            container.DeleteIfExists();
        }

        private CloudBlockBlob GetAuxBlockBlob(MediaServiceStorageValue value, string auxKey)
        {
            CloudBlobContainer container = GetAuxiliaryBlobContainer(value);
            // The aux container is created on every access, including reads and deletes.
            container.CreateIfNotExists();

            // Aux blobs live in "{AssetName}-aux" and are named "{AssetBlobName}.{auxKey}". For
            // example, asset "site-42", blob "video.mp4" and key "vtt" give container
            // "site-42-aux" with blob "video.mp4.vtt".
            string auxiliaryBlobName = value.AssetBlobName + "." + auxKey;

            return container.GetBlockBlobReference(auxiliaryBlobName);
        }

        private CloudBlobContainer GetAuxiliaryBlobContainer(MediaServiceStorageValue value)
        {
            string containerName = value.AssetName + "-aux";

            return StorageClient.GetContainerReference(containerName);
        }

        /// <summary>
        /// Gets a blob that can be used as thumbnail from the asset
        /// </summary>
        /// <param name="assetName">Name of the asset</param>
        /// <returns>Uri to the thumbnail</returns>
        public Uri GetThumbnailFromAsset(string assetName)
        {
            Asset mediaAsset = GetAsset(assetName);
            if (mediaAsset == null)
            {
                throw new QuasaRoConversionException("Cannot find asset named " + assetName);
            }

            CloudBlobContainer container = StorageClient.GetContainerReference(mediaAsset.Container);

            // The listing is non-flat with a "Thumbnail" prefix, which also matches
            // "ThumbnailPoster". The first match in listing order is returned, or null when none
            // exists.
            IListBlobItem firstThumbnail = container.ListBlobs("Thumbnail", useFlatBlobListing: false).FirstOrDefault();

            return firstThumbnail?.Uri;
        }

        /// <summary>
        /// Deletes an asset from the ams storage.
        /// Will also delete all the media service specific stuff attached to the asset.
        /// </summary>
        /// <param name="assetName">Name of the asset</param>
        public void DeleteAsset(string assetName)
        {
            Log.Debug("Deleting asset " + assetName);
            Client.Assets.Delete(MediaServiceId.ResourceGroup, MediaServiceId.Name, assetName);
        }

        /// <summary>
        /// Deletes a job on the MS service. If the job is queued/processing it is cancelled.
        /// </summary>
        /// <param name="jobInfo"></param>
        public void CancelJob(JobInfo jobInfo)
        {
            Log.Debug("Canceling job " + jobInfo.Name + " for transform " + jobInfo.Transform);
            Client.Jobs.CancelJob(MediaServiceId.ResourceGroup, MediaServiceId.Name, jobInfo.Transform, jobInfo.Name);
        }
        #endregion

        #region Conversion

        /// <summary>
        /// Populates the instance of the helper with all the storage values needed to access the encoded content.
        /// </summary>
        /// <param name="conversion">The conversion.</param>
        /// <exception cref="QuasaRoConversionException">Cannot find the JobOutputAsset</exception>
        public void PopulateStorageAfterConversion(AzureMediaServiceConversion conversion)
        {
            string name = conversion.AssetName;

            Asset convertedAsset = GetAsset(name);

            if (convertedAsset == null)
            {
                throw new QuasaRoConversionException($"Cannot find converted asset for tier {conversion.Tier} named {name}");
            }

            PopulateThumbnailBlobName(conversion, convertedAsset);

            /*
             * If we have a locator we can directly stream the content. No need to resolve 
             * it every time
             */
            if (string.IsNullOrEmpty(conversion.LocatorUrl))
            {
                conversion.LocatorUrl = GetLocatorUrl(conversion.AssetName);
            }
        }

        /// <summary>
        /// Populates the thumbnail BLOB name.
        /// </summary>
        /// <param name="conversion">The conversion.</param>
        /// <param name="asset">The asset.</param>
        public void PopulateThumbnailBlobName(AzureMediaServiceConversion conversion, Asset asset)
        {
            CloudBlobContainer container = StorageClient.GetContainerReference(asset.Container);

            /*
            ThumbnailPoster does not exits when ThumbnailsOnly = true
            Reason seems to be that there is no .0000001 file created with thumbnail only
            */
            IListBlobItem thumbnailBlobItem = container.ListBlobs("ThumbnailPoster", useFlatBlobListing: false).FirstOrDefault();
            // ThumbnailPoster is preferred. When it is absent, any blob starting with "Thumbnail"
            // is used, and having none at all is an error.
            if (thumbnailBlobItem == null)
            {
                Log.Warn("Failed to locate ThumbnailPoster, falling back to any Thumbnail blob", null);
                thumbnailBlobItem = container.ListBlobs("Thumbnail", useFlatBlobListing: false).FirstOrDefault();
            }

            if (thumbnailBlobItem == null)
            {
                throw new QuasaRoConversionException("Conversion did not generate any Thumbnail blobs");
            }

            var thumbnailBlob = thumbnailBlobItem.Uri.ToString();

            // Only the blob name after the last "/" of the URI is stored, not the full URI.
            conversion.ThumbnailBlobNameInConversionAsset = thumbnailBlob.Substring(thumbnailBlob.LastIndexOf('/') + 1);
        }

        /// <summary>
        /// Creates a job on the media service for an audio analyzer
        /// </summary>
        /// <param name="value">The value for this repository element, as generated by complete upload method</param>
        /// <param name="parameters">Parameters for the audio analyzing.</param>
        /// <exception cref="QuasaRoConversionException"></exception>
        public void StartAudioAnalyzerJob(MediaServiceStorageValue value, AudioAnalyzerConfigParameters parameters)
        {

            TransformInfo transformInfo;

            try
            {
                var transformConfig = TransformConfigUtil.GetTransformConfig(parameters);
                transformInfo = GetTransform(transformConfig);
            }
            catch (Exception e)
            {

                Log.Error("Failed to get transform with parameters\n" + JsonConverter.CamelCase.Serialize(parameters), e);
                throw;
            }

            var labelSalt = "";
            if (!String.IsNullOrEmpty(parameters.AudioLanguage))
            {
                labelSalt = "-" + parameters.AudioLanguage;
            }

            // The output asset is lowercased because it also names the storage container. For
            // example, "site-42" with language "en-US" gives "site-42-audioanalyzer-en-us".
            transformInfo.OutputAssetName = (value.AssetName + "-AudioAnalyzer" + labelSalt).ToLowerInvariant();
            var jobInfo = SubmitJob(value.AssetName, transformInfo);

            var conversion = new AzureMediaServiceConversion
            {
                JobInfo = jobInfo,
                LocatorUrl = parameters.AudioLanguage?.ToLowerInvariant()
            };

            if (value.AudioConversions == null)
            {
                value.AudioConversions = new List<AzureMediaServiceConversion>();
            }

            // Every call appends a new audio conversion entry; existing entries are not looked up.
            value.AudioConversions.Add(conversion);
        }

        /// <summary>
        /// Creates a job on the media service for a codec conversion based on nothing more than a profile. If a conversion already exists, it is reused with the new job.
        /// </summary>
        /// <param name="value">The value for this repository element, as generated by complete upload method</param>
        /// <param name="parameters">Tiertypes</param>
        /// <exception cref="QuasaRoConversionException"></exception>
        public void StartVideoEncodingJob(MediaServiceStorageValue value, TransformConfigParameters parameters)
        {
            TransformInfo transformInfo;
            JobInfo jobInfo;
            AzureMediaServiceConversion conversion;
            try
            {
                TransformConfig transformConfig = TransformConfigUtil.GetTransformConfig(parameters);
                transformInfo = GetTransform(transformConfig);
            }
            catch (Exception e)
            {

                Log.Error("Failed to get transform with parameters\n" + JsonConverter.CamelCase.Serialize(parameters), e);
                throw;
            }


            // For example, asset "site-42" on the Standard tier gives the output asset
            // "site-42-standard".
            transformInfo.OutputAssetName = $"{value.AssetName}-{Tier}".ToLowerInvariant();

            // The job is submitted before the conversion list is touched, so a failed submit
            // leaves the value unchanged.
            jobInfo = SubmitJob(value.AssetName, transformInfo);

            conversion = value.GetConversion(Tier);
            if (conversion == null)
            {
                conversion = new AzureMediaServiceConversion
                {
                    Tier = Tier,
                };

                if (value.Conversions == null)
                {
                    value.Conversions = new List<AzureMediaServiceConversion>();
                }
                value.Conversions.Add(conversion);
            }
            // An existing conversion for this tier keeps its entry, but its JobInfo is replaced by
            // the new job.
            conversion.JobInfo = jobInfo;

        }

        /// <summary>
        /// Creates a job on the media service for a codec conversion for the thumbnails. If a conversion already exists, it is reused with the new job.
        /// </summary>
        /// <param name="value">The value for this repository element, as generated by complete upload method</param>
        /// <param name="parameters">Parameters used to create this encoding.</param>
        /// <exception cref="QuasaRoConversionException"></exception>
        public void StartThumbnailEncodingJob(MediaServiceStorageValue value, ThumbnailConfigParameters parameters)
        {
            TransformInfo transformInfo;
            try
            {
                TransformConfig transformConfig = TransformConfigUtil.GetTransformConfig(parameters);
                transformInfo = GetTransform(transformConfig);
            }
            catch (Exception e)
            {

                Log.Error("Failed to get transform with parameters\n" + JsonConverter.CamelCase.Serialize(parameters), e);
                throw;
            }

            var convId = value.AssetName + "-t" + parameters.Start;

            // The start value is free text, so the name is passed through FixContainerName before
            // it becomes a container name.
            transformInfo.OutputAssetName = StorageUtil.FixContainerName(convId.ToLowerInvariant());

            JobInfo jobInfo = SubmitJob(value.AssetName, transformInfo);

            AzureMediaServiceConversion conversion = value.GetThumbnailConversion(parameters.Start);
            if (conversion == null)
            {
                conversion = new AzureMediaServiceConversion
                {
                    LocatorUrl = parameters.Start
                };

                if (value.ThumbnailConversions == null)
                {
                    value.ThumbnailConversions = new List<AzureMediaServiceConversion>();
                }

                value.ThumbnailConversions.Add(conversion);
            }
            // An existing thumbnail conversion for the same start gets the new job.
            conversion.JobInfo = jobInfo;
        }

        /// <summary>
        /// Calculates the completion percentage of a job
        /// </summary>
        /// <param name="job">The job.</param>
        /// <returns></returns>
        public double CalculateProgress(Job job)
        {
            if (job == null)
            {
                return 0;
            }

            JobState state = job.State;
            if (state == JobState.Queued)
            {
                return 0;
            }
            if (state == JobState.Scheduled)
            {
                return .01;
            }
            if (state == JobState.Processing)
            {
                IList<JobOutput> outputs = job.Outputs;

                if (outputs == null || outputs.Count == 0)
                {
                    return .01;
                }

                // Output progress runs 0 to 100 and is averaged across outputs, then mapped into
                // 0.01..0.99. For example, two outputs at 50 and 100 give den 200 and a sum of
                // 0.75, so 0.01 + 0.98 * 0.75 = 0.745.
                double den = 100 * outputs.Count;
                return .01 + (.98 * outputs.Sum(output => output.Progress / den));
            }

            // Any state other than Queued, Scheduled or Processing returns 1, so finished, errored
            // and canceled jobs all count as complete.
            return 1;
        }

        #endregion

        public MediaService GetMediaService()
        {
            try
            {
                return Client.Mediaservices.Get(MediaServiceId.ResourceGroup, MediaServiceId.Name);
            }
            catch (ErrorResponseException cce)
            {
                // A missing account returns null; other errors are rethrown.
                if (cce.Response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return null;
                }

                throw;
            }
        }

        /// <summary>
        /// Reads the text track generated alongside the audio analyzer conversion asset and formats it as auxiliary content
        /// </summary>
        /// <param name="audioConversionAssetName">The conversion asset</param>
        /// <returns></returns>
        public AuxiliaryContent ReadGeneratedTextTrackAsAuxiliaryContent(string audioConversionAssetName)
        {
            byte[] data = ReadGeneratedTextData(audioConversionAssetName);

            // Null means the audio asset produced no .vtt blob.
            if (data == null)
            {
                return null;
            }

            VttTrack track = VttUtil.Parse(Encoding.UTF8.GetString(data));

            // Kind defaults to "captions". When srclang is missing, the language comes from a
            // "language:" comment, with the 9-character prefix cut off.
            string kind = track.Meta.Get("kind", "captions");
            string language = track.Meta.Get("srclang", null);
            if (string.IsNullOrWhiteSpace(language))
            {
                var languageComment = track.Comments?.FirstOrDefault(c => c.StartsWith("language:"));
                if (languageComment != null)
                {
                    language = languageComment.Substring(9).Trim();
                }
            }
            string label = GetSpeechToTextLabel(language);

            return new AuxiliaryContent
            {
                ContentType = "text/vtt",
                Properties = new Dictionary<string, string>
                {
                    {"kind", kind },
                    {"srclang", language },
                    {"label", label }
                },
                Data = data
            };
        }

        private string GetSpeechToTextLabel(string srcLang)
        {
            // A null or blank code yields " (auto)". An unknown culture keeps the code itself, for
            // example "xx (auto)". A known one uses its native name with the first letter
            // uppercased, for example "en-US" becomes "English (United States) (auto)".
            string label = srcLang ?? "";

            if (!String.IsNullOrWhiteSpace(srcLang))
            {
                try
                {
                    /*
                     * We try to use the native name of the culture. If the culture
                     * cannot be found, the language code is used as it is.
                     */
                    var nativeName = System.Globalization.CultureInfo.GetCultureInfo(srcLang).NativeName;

                    label = Char.ToUpper(nativeName[0]) + nativeName.Substring(1);
                }
                catch
                {
                    Log.Warn("Failed to find culture " + srcLang, null);
                }

            }

            return label + " (auto)";
        }

        private byte[] ReadGeneratedTextData(string audioConversionAssetName)
        {
            var convertedAsset = GetAsset(audioConversionAssetName);
            
            if (convertedAsset == null)
            {
                throw new QuasaRoConversionException("Cannot find converted asset for audio  named " + audioConversionAssetName);
            }

            CloudBlobContainer container = StorageClient.GetContainerReference(convertedAsset.Container);

            // Only the top-level listing is searched, and the first blob ending in ".vtt" in
            // listing order is used.
            IListBlobItem textBlobItem = container.ListBlobs().FirstOrDefault(b => b.Uri.ToString().EndsWith(".vtt", StringComparison.InvariantCultureIgnoreCase));

            if (textBlobItem == null)
            {
                return null;
            }

            var textTrackBlob = textBlobItem.Uri.ToString();

            var textBlobName = textTrackBlob.Substring(textTrackBlob.LastIndexOf('/') + 1);

            CloudBlockBlob sourceBlob = container.GetBlockBlobReference(textBlobName);


            sourceBlob.FetchAttributes();

            // The track is buffered whole, sized from the fetched length.
            var data = new byte[sourceBlob.Properties.Length];

            sourceBlob.DownloadToByteArray(data, 0);

            return data;
        }

        public static string FormatJobError(JobError error)
        {
            // Null in, null out. Each detail gets one line, numbered from 1.
            if (error == null)
            {
                return null;
            }

            StringBuilder builder = new StringBuilder();
            builder.AppendLine(error.Message);
            builder.AppendLine($"Category: {error.Category}, Code:{error.Code}, Retry:{error.Retry}");

            for (int i = 0; i < error.Details.Count; i++)
            {
                builder.AppendLine($"\t{i + 1}:{error.Details[i].Code}:{error.Details[i].Message}");
            }

            return builder.ToString();
        }

        public void Dispose()
        {
            // Client is cleared after disposal, so calling Dispose again does nothing.
            Client?.Dispose();
            Client = null;
        }
    }
}
