/*
 * Extension methods that turn Vidispine operations on items, shapes, storages, resources,
 * configuration properties and search into single calls on an IApiHelper. They build the REST path
 * and any semicolon-separated matrix parameters such as ";first=1;number=100". The download
 * methods first ask the API for a URI of the requested shape. They then fetch that URI with a
 * separate HttpWebRequest that carries no credentials, and buffer the whole body in memory.
 * GetConfigurationProperty turns a not-found into null; other failures surface as the helper's
 * exceptions.
 */
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Vidispine.Common.Data;
using MediaType = System.Net.Mime.MediaTypeNames;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;

namespace QuasaRo.Vidispine.Common
{
    public static class ApiHelperExtensions
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (ApiHelperExtensions));

        /// <summary>
        /// Pages through files on the configured storage that belong to no item. For example, start
        /// 0 and number 50 request "storage/{id}/file;filter=noitem;start=0;number=50".
        /// </summary>
        public static FileListDocument GetOrphanFiles(this IApiHelper api, int start, int number)
        {
            return api.Get<FileListDocument>($"storage/{api.Config.StorageId}/file;filter=noitem;start={start};number={number}");
        }

        // Item
        public static List<string> GetShapeList(this IApiHelper api, string id)
        {
            // Returns the shape identifiers listed for the item, or null if the list document is
            // null.
            var list = api.Get<URIListDocument>("item/" + id + "/shape");
            return list == null ? null : list.Uri;
        }
        /// <summary>
        /// Fetches the shapes one by one in list order and stops at the first whose first tag
        /// equals shapeTag (ordinal, case-sensitive). Only the first tag of each shape is compared,
        /// so a shape carrying the tag in a later position is not matched. Returns null when no
        /// shape matches.
        /// </summary>
        [CLSCompliant(false)]
        public static ShapeDocument GetShape(this IApiHelper api, string id, string shapeTag)
        {
            var list = GetShapeList(api, id);
            if (list == null) return null;

            // Check entires until one matches the requested shape tag
            ShapeDocument entity = null;
            foreach (var shapeId in list)
            {
                var shape = api.Get<ShapeDocument>("item/" + id + "/shape/" + shapeId);
                if (shape != null && shape.Tag.First() == shapeTag)
                {
                    entity = shape;
                    break;
                }
            }
            return entity;
        }

        /// <summary>
        /// methodType AUTO and the shape tag always go in the query string. A content disposition,
        /// if given, is passed as methodMetadata, for example contentDisposition=attachment;
        /// filename="a.mp4". An empty itemId is rejected before any request is made.
        /// </summary>
        public static List<string> GetItemUriList(this IApiHelper api, string itemId, string shapeTag, string contentDisposition = null)
        {
            var queryparameters = new NameValueCollection
                {
                    {"methodType", "AUTO"},
                    {"tag", shapeTag},
                };

            if (contentDisposition != null) queryparameters.Add("methodMetadata", "contentDisposition=" + contentDisposition);


            if (string.IsNullOrEmpty(itemId))
                throw new ArgumentException("You need to supply an item id", nameof(itemId));

            var details = api.Get<URIListDocument>("item/" + itemId + "/uri", queryparameters);
            return details?.Uri; // If not found, return null
        }


        public static ItemListDocument GetStorageItemList(this IApiHelper api)
        {
            return api.Get<ItemListDocument>("item");
        }

        // Io
        public static Stream Download(this IApiHelper api, string vidispineId, string shapeTag = "original")
        {
            // Uses the first URI returned for the shape. If the list is null or empty,
            // VidispineApiException is thrown before any download starts.
            var uri = api.GetItemUriList(vidispineId, shapeTag)?.FirstOrDefault();

            if (uri == null) throw new VidispineApiException("Uri list for item " + vidispineId + " and shapeTag " + shapeTag + " is empty");

            // The URI is requested directly, without the helper's credentials or its ten-minute
            // timeout, so the default HttpWebRequest timeout applies.
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.ContentType = "*/*";
            request.Method = "GET";
            request.Accept = "video/*";

            try
            {
                using (var result = request.GetResponse().GetResponseStream())
                {
                    if (result == null) throw new VidispineApiException("Cannot get response stream from url " + uri);

                    // The whole media file is held in memory. The returned stream is rewound, so
                    // callers read it from its start.
                    var memoryStream = new MemoryStream();
                    result.CopyTo(memoryStream);
                    memoryStream.Position = 0;
                    return memoryStream;
                }
            }
            catch (WebException ex)
            {
                var httpResponse = ex.Response as HttpWebResponse;
                if (httpResponse != null)
                {
                    Log.Error($"Exception during download of item {vidispineId} from Vidispine. Status: {httpResponse.StatusCode}", ex);
                    // Both branches log and rethrow the original WebException; they differ only in
                    // whether the status code is logged.
                    throw;
                }
                Log.Error("Exception during download of item " + vidispineId + " from Vidispine.", ex);
                throw;
            }
        }

        /// <summary>
        /// Resolves the URI through GetDownloadUrl, so a reference not yet stored in Vidispine
        /// raises TemporaryConversionException. The download itself works as in the item-id
        /// overload.
        /// </summary>
        public static Stream Download(this IApiHelper api, MediaContentBase reference)
        {
            var uri = GetDownloadUrl(api, reference);

            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.ContentType = "*/*";
            request.Method = "GET";
            request.Accept = "video/*";

            try
            {
                using (var result = request.GetResponse().GetResponseStream())
                {
                    if (result == null) throw new VidispineApiException("Cannot get response stream from url " + uri);

                    var memoryStream = new MemoryStream();
                    result.CopyTo(memoryStream);
                    memoryStream.Position = 0;
                    return memoryStream;
                }
            }
            catch (WebException ex)
            {
                // The storage value is parsed again here only to put the item id in the log; a
                // null parse logs "<null>".
                var data = StorageData.Parse(reference.MediaStorageValue);
                var httpResponse = ex.Response as HttpWebResponse;
                if (httpResponse != null)
                {
                    Log.Error($"Exception during download of item {data?.Id ?? "<null>"} from Vidispine. Status: {httpResponse.StatusCode}", ex);
                    throw;
                }
                Log.Error("Exception during download of item " + (data?.Id ?? "<null>") + " from Vidispine.", ex);
                throw;
            }
        }

        /// <summary>
        /// Reads the item id and shape tag from the reference's storage value, with the tag
        /// defaulting to "original". It asks for URIs that carry an attachment content disposition
        /// with the reference name as the file name. A missing id and an empty URI list both throw
        /// TemporaryConversionException.
        /// </summary>
        public static string GetDownloadUrl(this IApiHelper api, MediaContentBase reference)
        {
            var data = StorageData.Parse(reference.MediaStorageValue);
            if (data == null || string.IsNullOrWhiteSpace(data.Id)) throw new TemporaryConversionException("Asset is not yet stored in Vidispine");

            var contentDisposition = "attachment; filename=\"" + reference.Name + "\"";

            var uri = api.GetItemUriList(data.Id, data.Tag ?? "original", contentDisposition)?.FirstOrDefault();

            if (uri == null) throw new TemporaryConversionException("Uri list for media content reference " + reference.MediaContentReferenceId + " and storage value " + reference.MediaStorageValue + " is empty");

            return uri;
        }


        // Resource
        [CLSCompliant(false)]
        public static ResourceDocument CreateResource(this IApiHelper api, ResourceDocument resource)
        {
            return api.Post<ResourceDocument>("resource", null, resource, "application/json");
        }
        [CLSCompliant(false)]
        public static ResourceDocument GetResource(this IApiHelper api, string id)
        {
            return api.Get<ResourceDocument>("resource/" + id);
        }
        public static ResourceTypeListDocument GetResourceTypes(this IApiHelper api)
        {
            return api.Get<ResourceTypeListDocument>("resource");
        }
        [CLSCompliant(false)]
        public static ResourceListDocument GetResourceListDocument(this IApiHelper api, string resourceType)
        {
            return api.Get<ResourceListDocument>("resource/" + resourceType);
        }
        /// <summary>
        /// Goes through the helper's Delete, which in ApiHelper treats a 404 as already deleted.
        /// </summary>
        public static void DeleteResource(this IApiHelper api, string resourceType, string id)
        {
            api.Delete("resource/" + resourceType + "/" + id);
        }

        // Storage
        public static StorageDocument CreateAzureStorage(this IApiHelper api, string capacity, string accessKey, string accountName, string container, string subPath = "/")
        {
            var uri = FormatAzureStorageUri(accessKey, accountName, container, subPath);

            // For some reason Vidi returns weird error if high watermark is set to high, so we calculate a reasonable value based on capacity
            var document = new StorageDocument
            {
                Capacity = capacity.ParseByteString(),
                Type = "LOCAL",
                Method = new List<Method>(new[]
                {
                    new Method
                    {
                        Uri = uri,
                        Read = true,
                        Write = true,
                        Browse = true,
                    }
                }),
                ShowImportables = true,
            };
            // Both casts truncate toward zero. If the capacity parses to 1000 bytes, the low
            // watermark is 400 and the high watermark is 900.
            document.LowWatermark = (long) (document.Capacity*0.4);
            document.HighWatermark = (long) (document.Capacity*0.9);

            return api.Post<StorageDocument>("storage", null, document, "application/json");
        }
        public static string FormatAzureStorageUri(string accessKey, string accountName, string container, string subPath = "/")
        {
            // Special handling of the slash
            return $"azure://:{accessKey.Replace("/", "%2F")}@{accountName}/{container}{subPath}";
        }

        /// <summary>
        /// Returns null when the property does not exist, because the not-found exception is
        /// caught; any other failure propagates.
        /// </summary>
        public static ConfigurationPropertyType GetConfigurationProperty(this IApiHelper api, string name)
        {
            try
            {
                return api.Get<ConfigurationPropertyType>("configuration/properties/" + name);
            }
            catch (VidispineNotFoundApiException)
            {
                return null;
            }
        }
        /// <summary>
        /// Sends a PUT to the collection path with the key and value as a JSON body.
        /// </summary>
        public static void SetConfigurationProperty(this IApiHelper api, string name, string value)
        {
            var property = new ConfigurationPropertyType
            {
                Key = name,
                Value = value,
            };
            api.Put("configuration/properties", null, property);
        }


        /// <summary>
        /// The first parameter is skip plus one: skip 0 with take 100 asks for first=1;number=100,
        /// and skip 100 asks for first=101. The query document is the PUT body, and count is sent
        /// as "true" or "false".
        /// </summary>
        public static ItemListDocument SearchItems(this IApiHelper api, ItemSearchDocument query, int skip = 0, int take = 100, bool count = true)
        {
            var queryParameters = new NameValueCollection
            {
                {"content", "metadata"},
                {"count", count.ToString().ToLower()}
            };

            return api.Put<ItemListDocument>($"item;first={skip + 1};number={take}", queryParameters, query);
        }

        public static void DeleteItem(this IApiHelper api, string id)
        {
            api.Delete($"item/{id}");
        }
    }
}
