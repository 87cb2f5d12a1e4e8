using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Vidispine.Storage;
using QuasaRo.Vidispine.Common;
using QuasaRo.Vidispine.Common.Data;
using IMediaContentService = QuasaRo.Core.Common.Services.IMediaContentService;

namespace QuasaRo.Core.Vidispine
{
    /// <summary>
    /// Renditions of one Vidispine storage. A web format is a shape of the item under the tag of a
    /// shape preset that writes the format's content type; a thumbnail is cut from an item poster
    /// taken at the poster time of the format. Missing shapes and posters are made by a transcode
    /// job on the item.
    /// </summary>
    public class VidispineConverterEngine
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(VidispineConverterEngine));

        private const string OriginalTag = "original";

        private readonly IServiceFactory _serviceFactory;

        /// <summary>
        /// Transcode jobs started by this process, by item id and tag (or poster time), so a
        /// rendition asked for again while its job runs does not start a second job.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _startedJobs = new ConcurrentDictionary<string, string>();

        public IApiHelper ApiHelper { get; }

        public VidispineConverterEngine(IServiceFactory serviceFactory, IApiHelper apiHelper)
        {
            _serviceFactory = serviceFactory;
            ApiHelper = apiHelper ?? throw new ArgumentNullException(nameof(apiHelper));
        }

        public bool CanReadContent(DbMediaContentReference reference)
        {
            return VidispineMediaStorage.CanStoreMediaBasedOnContentType(reference.ContentType);
        }

        public bool CanWriteContent(string contentType)
        {
            return ApiHelper.FindMatchingShapePresets(contentType).Count > 0;
        }

        public bool IsConversionCompleted(DbMediaContentReference sourceReference, MediaFormatBase targetFormat)
        {
            var itemId = StorageData.Parse(sourceReference.MediaStorageValue)?.Id;
            if (string.IsNullOrEmpty(itemId))
            {
                return false;
            }

            if (targetFormat is ThumbnailFormat thumbnailFormat)
            {
                return FindPosterUri(itemId, PosterUtil.ParsePosterTimeFromFormat(thumbnailFormat)) != null;
            }

            return GetConversionInfo(itemId, targetFormat, sourceReference).State == ConversionStatus.Completed;
        }

        /// <summary>
        /// Starts the transcode job that makes the rendition, unless one started here still runs.
        /// Media not yet stored on the server has nothing to transcode, so nothing is started.
        /// </summary>
        public void EnsureConversionIsStarted(DbMediaContentReference sourceReference, IMediaContentService mediaContentService, MediaFormatBase targetFormat)
        {
            var itemId = StorageData.Parse(sourceReference.MediaStorageValue)?.Id;
            if (string.IsNullOrEmpty(itemId))
            {
                return;
            }

            var parameters = new NameValueCollection();
            string key;
            if (targetFormat is ThumbnailFormat thumbnailFormat)
            {
                var posterTime = PosterUtil.ParsePosterTimeFromFormat(thumbnailFormat).ToString(CultureInfo.InvariantCulture);
                key = itemId + "@" + posterTime;
                parameters.Add("tag", ApiHelper.Config.PosterScriptTag);
                parameters.Add("createPosters", posterTime);
            }
            else
            {
                var tag = GetShapeTag(targetFormat, sourceReference);
                if (tag == null || tag == OriginalTag)
                {
                    return;
                }
                key = itemId + "/" + tag;
                parameters.Add("tag", tag);
            }

            if (_startedJobs.TryGetValue(key, out var jobId))
            {
                var job = ApiHelper.Get<JobDocument>("job/" + jobId);
                if (job.JobState == JobState.Pending)
                {
                    return;
                }

                // A finished job whose rendition is still missing, or a failed one, is started again.
                Log.Warn($"Transcode job {jobId} for {key} ended with status {job.Status}; starting it again.");
            }

            if (!string.IsNullOrWhiteSpace(ApiHelper.Config.TranscoderResourceId))
            {
                parameters.Add("resourceId", ApiHelper.Config.TranscoderResourceId);
            }

            var result = ApiHelper.Post<JobDocument>("item/" + itemId + "/transcode", parameters, null, "application/json");
            if (!string.IsNullOrEmpty(result?.JobId))
            {
                _startedJobs[key] = result.JobId;
                Log.Debug($"Transcode job {result.JobId} started for {key}");
            }
        }

        public ConversionInfo GetConversionInfo(string itemId, MediaFormatBase targetFormat, DbMediaContentReference sourceReference)
        {
            var info = new ConversionInfo { ItemId = itemId, State = ConversionStatus.NotStarted };
            var tag = GetShapeTag(targetFormat, sourceReference);
            if (tag == null)
            {
                return info;
            }

            var shape = ApiHelper.GetShape(itemId, tag);
            if (shape != null)
            {
                info.Shape = shape;
                info.State = ConversionStatus.Completed;
                var uri = ApiHelper.GetItemUriList(itemId, tag)?.FirstOrDefault();
                if (uri != null)
                {
                    info.ConvertedUri = new Uri(uri);
                }
            }
            else if (_startedJobs.ContainsKey(itemId + "/" + tag))
            {
                info.State = ConversionStatus.InProgress;
            }

            return info;
        }

        /// <summary>
        /// The poster image of the thumbnail format's poster time, or null when the item has none.
        /// </summary>
        public Stream GetConvertedData(string itemId, MediaFormatBase targetFormat, DbMediaContentReference sourceReference)
        {
            if (!(targetFormat is ThumbnailFormat thumbnailFormat))
            {
                return null;
            }

            var posterUri = FindPosterUri(itemId, PosterUtil.ParsePosterTimeFromFormat(thumbnailFormat));
            if (posterUri == null)
            {
                return null;
            }

            var request = (HttpWebRequest)WebRequest.Create(posterUri);
            request.Method = "GET";
            request.Accept = "image/" + PosterUtil.GetPosterFormat(thumbnailFormat);
            request.Credentials = new NetworkCredential(ApiHelper.Config.Username, ApiHelper.Config.Password);
            request.PreAuthenticate = true;
            using (var response = request.GetResponse())
            using (var stream = response.GetResponseStream())
            {
                var memoryStream = new MemoryStream();
                stream.CopyTo(memoryStream);
                memoryStream.Position = 0;
                return memoryStream;
            }
        }

        /// <summary>
        /// The shape tag a format is kept under: the first preset writing the format's output
        /// type, or, for a format that keeps the type, the first preset writing the source type,
        /// else the original shape. Null when no preset writes the requested type.
        /// </summary>
        private string GetShapeTag(MediaFormatBase format, DbMediaContentReference sourceReference)
        {
            var contentType = (format as TransformableFormat)?.Effects.OfType<ChangeOutputFormatEffect>().LastOrDefault()?.ContentType;
            if (string.IsNullOrEmpty(contentType))
            {
                return ApiHelper.FindMatchingShapePresets(sourceReference.ContentType).FirstOrDefault() ?? OriginalTag;
            }

            return ApiHelper.FindMatchingShapePresets(contentType).FirstOrDefault();
        }

        private string FindPosterUri(string itemId, double posterTime)
        {
            PosterDocument posters;
            try
            {
                posters = ApiHelper.Get<PosterDocument>("item/" + itemId + "/posters");
            }
            catch (VidispineNotFoundApiException)
            {
                return null;
            }

            return posters?.Posters?.Uri?.FirstOrDefault(uri =>
            {
                var time = PosterUtil.ParsePosterTimeFromUri(uri);
                return time.HasValue && Math.Abs(time.Value - posterTime) < 0.001;
            });
        }
    }
}
