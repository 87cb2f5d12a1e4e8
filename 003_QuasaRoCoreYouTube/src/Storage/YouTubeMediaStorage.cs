/*
 * Uploads video content to YouTube as a media storage backend and returns YouTube references when
 * content is read. StoreMedia sends binary HTTP content through StoreBinaryContent. That method
 * first gets a ClientLogin token using the configured credentials. It then posts a
 * multipart/related body: an Atom metadata entry from GetInfoXml, followed by the raw video bytes.
 * The video id parsed from the response is written back into the content's MediaStorageValue, and
 * the content type is switched to the YouTube type, so later reads can build a YouTubeContent from
 * that id. Deletion and binary reads are reported as unsupported.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security;
using System.Text;

using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.Configuration;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.YouTube.Resources;

namespace QuasaRo.Core.YouTube.Storage
{
    /// <summary>
    /// Implements both the media storage and the core plugin roles, and holds no instance state, so
    /// each call works only from its arguments and the configuration section.
    /// </summary>
    public class YouTubeMediaStorage : IMediaStorage, ICorePlugin
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(YouTubeMediaStorage));

        #region IMediaStorage Members

        /// <summary>
        /// The service factory is not used, because nothing here depends on other services.
        /// </summary>
        public void Init(IServiceFactory serviceFactory)
        {
        }

        /// <summary>
        /// Stream requests get null because there are no local bytes to hand back; any other format
        /// gets a YouTubeContent, whose constructor throws if the reference has no stored video id.
        /// </summary>
        public MediaContent ReadMediaContent(DbMediaContentReference reference, MediaContentRequestParameters parameters)
        {
            if(parameters.RequestFormat == MediaContentRequestFormat.Stream)
            {
                return null;
            }
            return new YouTubeContent(reference);
        }

        public void RemoveMediaContent(DbMediaContentReference reference)
        {
            // Nothing is removed on YouTube; only a warning is logged, which matches
            // CanDeleteContent returning false.
            LogManager.GetLogger(GetType()).Warn("Couldn not delete " + reference.Name + " from youtube");
        }

        /// <summary>
        /// Accepts content already on YouTube, and binary HTTP content whose type ContentTypeUtil
        /// reports as video; any other content, including null, gives false.
        /// </summary>
        public bool CanStoreMedia(MediaContent content)
        {
            if (content is YouTubeContent)
            {
                return true;
            }

            if (content is BinaryHttpMediaContent && ContentTypeUtil.IsVideo(content.ContentType))
            {
                return true;
            }

            return false;
        }

        public bool CanDeleteContent()
        {
            return false;
        }

        public void StoreMedia(MediaContent content)
        {
            if (content == null)
            {
                throw new ArgumentNullException("content");
            }

            // Any BinaryHttpMediaContent is uploaded here without repeating the video check that
            // CanStoreMedia makes.
            var binaryHttpMediaContent = content as BinaryHttpMediaContent;
            if (binaryHttpMediaContent != null)
            {
                StoreBinaryContent(binaryHttpMediaContent);
            }
            else if (content is YouTubeContent)
            {
                //Nothing to do here...
            }
            else
            {
                throw new NotSupportedException(string.Format("Content of type {0}:{1} cannot be stored in YouTube", content.ContentType, content.GetType().FullName));
            }
        }

        /// <summary>
        /// The order matters: the token is needed before the Authorization header can be set, and
        /// the metadata part must be written before the video bytes because the multipart body is
        /// written in one pass.
        /// </summary>
        private static void StoreBinaryContent(BinaryHttpMediaContent content)
        {
            Log.Info("Starting upload");

            string developerKey = CoreConfigurationSection.Instance.AppSettings["YouTubeMediaStorage_DeveloperKey"];
            string token = GetAuthenticationToken();
            string infoXml = GetInfoXml(content);
            // The prolog opens the multipart body with the boundary, the Atom metadata part, and
            // the header of the video part; its boundary text must match the one in the
            // ContentType header set below.
            string proleog = "--f93dcbA3\r\nContent-Type: application/atom+xml; charset=UTF-8\r\n\r\n" + infoXml + "\r\n--f93dcbA3\r\nContent-Type: video/*\r\nContent-Transfer-Encoding: binary\r\n\r\n";

            // A configured upload URL replaces the built-in default.
            WebRequest request = WebRequest.Create(CoreConfigurationSection.Instance.AppSettings["YouTubeMediaStorage_UploadUrl"] ?? "https://uploads.gdata.youtube.com/feeds/api/users/default/uploads");
            request.Method = "POST";
            request.ContentType = "multipart/related; boundary=f93dcbA3";
            // The ClientLogin token is sent under the GoogleLogin authorization scheme, and the
            // Slug header carries the content name.
            request.Headers.Add("Authorization", "GoogleLogin auth=" + token);
            request.Headers.Add("X-GData-Client", "iv4");
            request.Headers.Add("X-GData-Key", "key=" + developerKey);
            request.Headers.Add("Slug", content.Name);

            // IOUtil.CopyStream copies the video from the content source into the request stream,
            // between the prolog and the closing delimiter; the source stream is disposed as soon
            // as the copy ends.
            using (Stream requestStream = request.GetRequestStream())
            {
                byte[] propBytes = Encoding.UTF8.GetBytes(proleog);
                requestStream.Write(propBytes, 0, propBytes.Length);
                using (Stream contentStream = content.ContentSource.GetStream())
                {
                    IOUtil.CopyStream(contentStream, requestStream);
                }
                // The closing delimiter is the boundary followed by two dashes, which ends the
                // multipart body.
                propBytes = Encoding.UTF8.GetBytes("\r\n--f93dcbA3--");
                requestStream.Write(propBytes, 0, propBytes.Length);
                requestStream.Flush();
            }
            // Ten minutes is 10 × 60 × 1000 = 600000 milliseconds.
            request.Timeout = 10 * 60 * 1000; // Ten minutes

            // Timing starts here, after the request body has been written.
            Stopwatch sw = Stopwatch.StartNew();
            using (WebResponse resp = request.GetResponse())
            {
                string result = resp.ReadAllContentAsString();
                // A null response body is treated as a failed upload.
                if (result == null)
                {
                    throw new ApplicationException("Cannot get response when storing media to YouTube");
                }
                // The video id is the text between the watch link and the next "&amp;" in the
                // response. If either is missing, IndexOf returns -1 and the substring goes wrong
                // or throws.
                result = result.Substring(result.IndexOf("http://www.youtube.com/watch?v=", StringComparison.InvariantCultureIgnoreCase) + "http://www.youtube.com/watch?v=".Length);
                // For a response containing "watch?v=abc123&amp;feature=x", the first Substring
                // leaves "abc123&amp;feature=x" and this one cuts it to "abc123".
                result = result.Substring(0, result.IndexOf("&amp;", StringComparison.InvariantCultureIgnoreCase));

                // The id becomes the storage value that YouTubeContent later needs to build its
                // embed URL, and the content type marks the content as a YouTube video.
                content.MediaStorageValue = result;
                content.ContentType = YouTubeContent.YouTubeContentType;

                sw.Stop();
                Log.Info(string.Format("File uploaded to youtube in {0} ms", sw.ElapsedMilliseconds));
            }
        }

        /// <summary>
        /// Logs in through ClientLogin with the configured user name and password, and returns the
        /// Auth token read from the plain-text response.
        /// </summary>
        private static string GetAuthenticationToken()
        {
            string username = CoreConfigurationSection.Instance.AppSettings["YouTubeMediaStorage_Username"];
            string password = CoreConfigurationSection.Instance.AppSettings["YouTubeMediaStorage_Password"];
            WebRequest request = WebRequest.Create(CoreConfigurationSection.Instance.AppSettings["YouTubeMediaStorage_ClientLoginUrl"] ?? "https://www.google.com/accounts/ClientLogin");
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";

            // Both credentials are URL-encoded, so characters such as & or = cannot break the form
            // body.
            byte[] bytes = Encoding.UTF8.GetBytes(string.Format("Email={0}&Passwd={1}&service=youtube&source=quasaro", WebUtility.UrlEncode(username), WebUtility.UrlEncode(password)));
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                string body = response.ReadAllContentAsString();
                if (body == null)
                {
                    throw new ApplicationException("Cannot get ResponseStream from google client login");
                }

                // Everything after "Auth=" (5 characters) is taken as the token, with newlines
                // removed; for a body "SID=x\nAuth=tok\n" this gives "tok".
                return body.Substring(body.IndexOf("Auth=", StringComparison.InvariantCultureIgnoreCase) + 5).Replace("\n", "");
            }
        }

        /// <summary>
        /// Builds the Atom entry sent as the first multipart part. Only the title changes, taken
        /// from the content name and escaped with SecurityElement.Escape so that characters like
        /// &lt; or &amp; stay valid XML.
        /// </summary>
        private static string GetInfoXml(MediaContent content)
        {
            return
@"<?xml version=""1.0""?>
<entry xmlns=""http://www.w3.org/2005/Atom"" xmlns:media=""http://search.yahoo.com/mrss/"" xmlns:yt=""http://gdata.youtube.com/schemas/2007"">
  <media:group>
    <media:title type=""plain"">" + SecurityElement.Escape(content.Name) + @"</media:title>
    <media:description type=""plain"">
      QuasaRo Video
    </media:description>
    <media:category scheme=""http://gdata.youtube.com/schemas/2007/categories.cat"">
        Tech
    </media:category>
    <media:keywords></media:keywords>
  </media:group>
</entry>";
        }

        public StorageLicenseAgreement GetLicenseAgreement()
        {
            // The license text comes from the assembly's YouTube resources.
            return new StorageLicenseAgreement { UploadLicenseMessage = Resources.YouTube.LicenseAgreement };
        }

        public bool CanReadBinaryContent()
        {
            return false;
        }

        #endregion

        /// <summary>
        /// Delete and BinaryContent are answered by their own methods, and both return false; every
        /// other feature also returns false, so no feature is reported as supported.
        /// </summary>
        public bool SupportsFeature(MediaStorageFeature feature)
        {
            switch (feature)
            {
                case MediaStorageFeature.Delete:
                    return CanDeleteContent();
                case MediaStorageFeature.BinaryContent:
                    return CanReadBinaryContent();
                default:
                    return false;
            }
        }
    }
}
