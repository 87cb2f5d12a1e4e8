/*
 * Serves media over HTTP: private and published media streams, zip archives, embed pages with Open
 * Graph meta tags, and endpoints that build published links and external-link partial views. The
 * stream endpoints go through RequestMedia into RequestContent. RequestContent can check
 * authentication and vault access, resolves the content reference with a function supplied by the
 * caller, and returns an HttpContentResult whose content function later receives the requested
 * byte range. A published reference may name a RedirectTo id. In that case the current route is
 * rebuilt with that id and the client is sent there, either directly or through a redirect
 * exception that RequestContent turns into a RedirectResult. RequestContent maps access failures
 * and other exceptions to 401 and 500 results instead of letting them propagate.
 */
using QuasaRo.Core;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using QuasaRo.Abstractions;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Html;
using QuasaRo.Common.Lib.Collections;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Lib.Web;
using VirtualPathUtility = System.Web.VirtualPathUtility;
using QuasaRo.Common.Serialization;
using QuasaRo.Common.Services;
using QuasaRo.Common.Util;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Client;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Security;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.Platform;
using QuasaRo.Core.Service;
using QuasaRo.Core.Telemetry;
using QuasaRo.UI.Mvc.Core;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.UI.Mvc.Models;

namespace QuasaRo.UI.Mvc.Controllers
{
    public class MediaController : ControllerBase
    {
        /// <summary>
        /// Response body serialized by Json2 in GetPublishedLinkAndEmbedCode.
        /// </summary>
        public class GetPublishedLinkAndEmbedCodeResponse
        {
            public string Link { get; set; }
            public string EmbedCode { get; set; }
        }

        /// <summary>
        /// Posted body for GetPublishedLinkAndEmbedCode. Text and Url go into the publish details,
        /// and the two ids pick the item and the format.
        /// </summary>
        public class GetPublishedLinkAndEmbedCodeRequest
        {
            public int MediaItemId { get; set; }
            public int MediaFormatId { get; set; }
            public string Url { get; set; }
            public string Text { get; set; }
        }

        /// <summary>
        /// Returns placeholder text only. No media is read; the action just sets private
        /// cacheability with a max-age taken from MediaExpire.
        /// </summary>
        public ActionResult Private()
        {
            HttpContext.Response.Cache.SetCacheability(HttpCacheability.Private);
            HttpContext.Response.Cache.SetMaxAge(ApplicationSettings.Instance.MediaExpire);
            return new ContentResult {Content = "Private content"};
        }

        /// <summary>
        /// Sets both a max-age and an absolute Expires header, computed as the server's local time
        /// plus MediaExpire.
        /// </summary>
        public ActionResult Public()
        {
            HttpContext.Response.Cache.SetCacheability(HttpCacheability.Public);
            HttpContext.Response.Cache.SetMaxAge(ApplicationSettings.Instance.MediaExpire);
            HttpContext.Response.Cache.SetExpires(DateTime.Now.Add(ApplicationSettings.Instance.MediaExpire));
            return new ContentResult {Content = "Public content"};
        }

        /// <summary>
        /// Returns media that is not shared with anonymous users.
        /// </summary>
        /// <param name="id">Media content reference id.</param>
        /// <param name="name">File name is used for setting content-disposition file name.</param>
        [Route("apiv2/mediastreamservice/media/{id}/{*name}")]
        [Route("media/{id}/{*name}")]
        public ActionResult GetMedia(string id, string name)
        {
            // With buffering off, content goes to the client as it is written instead of being
            // held until the action completes.
            Response.BufferOutput = false;
            // Passing true makes RequestContent require an authenticated user and vault access.
            // The reference is looked up directly by id, and "private" fills any blank
            // Cache-Control on the content.
            return RequestMedia(id, true, (i) => MediaContentService.GetDbMediaContentReference(i), "private", name);
        }

        /// <summary>
        /// Returns media that is not shared with anonymous users for embed use.
        /// </summary>
        /// <param name="id">Media content reference id.</param>
        [MvcAuthorize]
        [Route("embed/media/{id}/{*name}")]
        public ActionResult EmbedInternalMedia(string id)
        {
            // The current user's client runs the lookup with the caller's rights. The "media"
            // handler makes EmbedMedia search for the item by the URL "/media/{id}/".
            return EmbedMedia(ClientFactory.GetCurrentUserClient(), "media", id);
        }

        /// <summary>
        /// Returns media that is shared with anonymous users for embed use.
        /// </summary>
        /// <param name="id">Media content reference id.</param>
        [Route("embed/publishedmedia/{id}/{*name}")]
        public ActionResult EmbedPublishedMedia(string id)
        {
            // The published reference is looked up here only to detect a missing id or a redirect.
            // The item itself is found later by its URL.
            DbPublishedMediaContentReference dbPublishedMediaContentReference = MediaContentService.GetDbPublishedMediaContentReference(id);
            if(dbPublishedMediaContentReference == null)
                return HttpNotFound();

            if(dbPublishedMediaContentReference.RedirectTo != null)
            {
                // Copies all current route values so that parameters such as name are kept and
                // only id changes. The same route then produces the new path.
                RouteValueDictionary routeValues = new RouteValueDictionary(Request.RequestContext.RouteData.Values);
                routeValues["id"] = dbPublishedMediaContentReference.RedirectTo;
                // GetVirtualPath returns null when the route cannot build a path from these
                // values, and that case is turned into an exception.
                VirtualPathData virtualPath = Request.RequestContext.RouteData.Route.GetVirtualPath(Request.RequestContext, routeValues);
                if(virtualPath == null)
                    throw new QuasaRoException("Cannot calculate VirtualPath for Request");
                // Example: for RedirectTo 42 the result is the request's authority, then the
                // application path, then the route path for id 42, then the original query string.
                string redirectUrl = CalculateRedirectUrl(Request, virtualPath.VirtualPath);
                Log.Debug(string.Format("Redirect content from {0} to {1}", Request.Url, redirectUrl));
                return RedirectPermanent(redirectUrl);
            }

            // Published media is open to anonymous users, so the lookup uses the SDK client rather
            // than the current user's client.
            return EmbedMedia(ClientFactory.GetSdkClient(), "publishedmedia", id);
        }

        /// <summary>
        /// Finds the media item whose URL is "/{handler}/{id}/". It asks for one thumbnail scaled
        /// to fit 1200×630 plus the description metadata, then builds the Open Graph meta tags and
        /// the media for the EmbedMedia view. It returns 404 when no item matches.
        /// </summary>
        private ActionResult EmbedMedia(QuasaRo.Client.IClient client, string handler, string id)
        {
            QuasaRo.Core.Common.Services.IMediaService mediaService = client.CreateChannel<QuasaRo.Core.Common.Services.IMediaService>();
            MediaItemQuery query = new MediaItemQuery
                                   {
                                       Filter =
                                       {
                                           Url = new List<string> {"/" + handler + "/" + id + "/"}
                                       },
                                       Populate =
                                       {
                                           DisableHtml = true,
                                           MediaFormats = new List<MediaFormatBase>(1)
                                                          {
                                                              new ThumbnailFormat
                                                              {
                                                                  Effects = 
                                                                  {
                                                                      new ResizeEffect(1200, 630, ResizeMode.ScaleToFit)
                                                                  }
                                                              }
                                                          },
                                           Metadata = new List<MetadataQuery>(1)
                                                      {
                                                          new MetadataQuery
                                                          {
                                                              // Only the description definition is requested, so
                                                              // Metadata[0] below holds the description value.
                                                              Filter =
                                                              {
                                                                  MetadataDefinitionId = MetadataDefinitionCache.Description.MetadataDefinitionId
                                                              }
                                                          }
                                                      }
                                       }
                                   };
            // Only the first match is used if several items share the URL.
            MediaItem mediaItem = mediaService.Find(query).FirstOrDefault();
            if(mediaItem == null)
                return HttpNotFound();

            EmbedMediaViewModel viewModel = new EmbedMediaViewModel
                                            {
                                                MetaList = new List<Meta>(2)
                                                           {
                                                               new Meta("og:title", mediaItem.Name),
                                                               new Meta("og:type", "website")
                                                           }
                                            };

            // og:description is added only when the first metadata value is present and not blank.
            if(mediaItem.Metadata != null && mediaItem.Metadata.Count > 0)
            {
                string metadataDescription = mediaItem.Metadata[0]?.Value?.ToString();
                if(!string.IsNullOrWhiteSpace(metadataDescription))
                {
                    viewModel.MetaList.Add(new Meta("og:description", metadataDescription));
                }
            }
            if(Request?.Url != null)
            {
                // og:url is the full request URL, query string included.
                viewModel.MetaList.Add(new Meta("og:url", Request?.Url.ToString()));
            }

            // The first conversion becomes the preview and og:image. Its URL is made
            // application-absolute by VirtualPathUtility.ToAbsolute and placed under the request's
            // scheme, host and port.
            Media media = mediaItem.MediaConversions.FirstOrDefault();
            if(media != null)
            {
                if(Request?.Url != null)
                {
                    UriBuilder uri = new UriBuilder(Request.Url.Scheme, Request.Url.Host, Request.Url.Port)
                                     {
                                         Path = VirtualPathUtility.ToAbsolute(media.Url)
                                     };
                    viewModel.PreviewMediaUrl = uri.ToString();
                    viewModel.MetaList.Add(new Meta("og:image", viewModel.PreviewMediaUrl));
                }
            }

            // Prefers the second conversion when at least two exist. Otherwise it takes the first,
            // or null when the list is empty. Example: with a Count of 2, conversion [1] is used.
            viewModel.Media = mediaItem.MediaConversions.Count <= 1 ? mediaItem.MediaConversions.FirstOrDefault() : mediaItem.MediaConversions[1];

            return View("EmbedMedia", viewModel);
        }

        /// <summary>
        /// Returns media that is shared with anonymous users.
        /// </summary>
        /// <param name="id">Media content reference id.</param>
        /// <param name="name">File name is used for setting content-disposition file name.</param>
        [Route("publishedmedia/{id}/{*name}")]
        [Route("apiv2/mediastreamservice/publishedmedia/{id}/{*name}")]
        public ActionResult GetPublishedMedia(string id, string name)
        {
            // Same streaming setup as GetMedia, but with no user checks and with "public" as the
            // fallback Cache-Control.
            Response.BufferOutput = false;
            // The reference function returns null for an unknown id, which gives a 404. When the
            // reference carries RedirectTo, it throws the redirect exception that RequestContent
            // catches.
            return RequestMedia(id, false,
                                                                      (i) =>
                                                                      {
                                                                          DbPublishedMediaContentReference dbPublishedMediaContentReference = MediaContentService.GetDbPublishedMediaContentReference(i);
                                                                          if(dbPublishedMediaContentReference == null)
                                                                              return null;
                                                                          if(dbPublishedMediaContentReference.RedirectTo != null)
                                                                          {
                                                                              RouteValueDictionary routeValues = new RouteValueDictionary(Request.RequestContext.RouteData.Values);
                                                                              routeValues["id"] = dbPublishedMediaContentReference.RedirectTo;
                                                                              VirtualPathData virtualPath = Request.RequestContext.RouteData.Route.GetVirtualPath(Request.RequestContext, routeValues);
                                                                              if(virtualPath == null)
                                                                                  throw new QuasaRoException("Cannot calculate VirtualPath for Request");
                                                                              // The exception is thrown inside RequestContent's
                                                                              // try block. Its location and its flag, passed as
                                                                              // true here, become the RedirectResult's url and its
                                                                              // permanent argument.
                                                                              throw new QuasaRoMediaContentRedirectException(CalculateRedirectUrl(Request, virtualPath.VirtualPath), true);
                                                                          }

                                                                          // Only the underlying content reference goes on to
                                                                          // streaming. The published wrapper is dropped.
                                                                          return dbPublishedMediaContentReference.MediaContentReference;
                                                                      }, "public", name);
        }

        public static string CalculateRedirectUrl(HttpRequestBase request, string virtualPath)
        {
            if(request.Url == null)
                throw new QuasaRoException("Cannot calculate redirect route");

            string authorityPart = request.Url.GetLeftPart(UriPartial.Authority);
            // A null ApplicationPath is treated as the site root.
            string app = request.ApplicationPath ?? "/";

            // These two steps make the application path start and end with "/". "/" stays as it
            // is, and "app" becomes "/app/".
            if(!app.EndsWith("/"))
                app = app + "/";

            if(!app.StartsWith("/"))
                app = "/" + app;

            return authorityPart + app + virtualPath + request.Url.Query;
        }

        /// <summary>
        /// Builds the reference straight from the id without a database lookup, and no user checks
        /// are made. The content sets its own "no-cache", so the fallback Cache-Control passed to
        /// RequestContent never replaces it.
        /// </summary>
        [Route("ziparchive/{id}/{name}",
               Name = "ZipArchiveHandler")]
        public ActionResult GetZipArchive(string id, string name)
        {
            Response.BufferOutput = false;
            return RequestContent(id, false,
                                   i => new DbMediaContentReference
                                        {
                                            MediaContentReferenceId = i
                                        },
                                                                                                               (reference2, range2) =>
                                                                                                               {
                                                                                                                   BinaryHttpMediaContent content = MediaContentService.GetZipArchiveContent(reference2.MediaContentReferenceId, range2, name);
                                                                                                                   content.CacheControl = "no-cache";
                                                                                                                   return content;
                                                                                                               }, "no-cache");
        }

        /// <summary>
        /// Reads the download flag from the query string and chooses which request URI to pass to
        /// the media service. It then hands RequestContent a content function that fetches
        /// legacy-format content for the requested range.
        /// </summary>
        private ActionResult RequestMedia(string id, bool verifyUserAccess, Func<string, DbMediaContentReference> referenceFunction, string cacheControl, string name)
        {
            bool download = false;
            // The real request URL is the default when no usable X-Forwarded-Url header is
            // present.
            Uri requestUri = Request.Url;
            if(Request.Url != null)
            {
                NameValueCollection qs = HttpUtility.ParseQueryString(Request.Url.Query);
                download = qs.GetBool("download");
            }
        
            string forwardedUrlHeader = Request.Headers.Get("X-Forwarded-Url");
            // Relative and absolute values are both accepted. A value that fails to parse is
            // ignored, and Request.Url is kept.
            if (!string.IsNullOrEmpty(forwardedUrlHeader) && Uri.TryCreate(forwardedUrlHeader, UriKind.RelativeOrAbsolute, out var forwardedUrl))
            {
                requestUri = forwardedUrl;
            }
        
            return RequestContent(id, verifyUserAccess, referenceFunction, (reference2, range2) =>
                                                                           {
                                                                               // The offset and length come straight from the range
                                                                               // RequestContent supplies. The name goes on so the
                                                                               // service can set the content-disposition file name.
                                                                               MediaContentRequestParameters parameters = new MediaContentRequestParameters(MediaContentRequestFormat.Legacy, range2.Offset, range2.Length, download, 0, name, requestUri);
                                                                               return MediaContentService.GetMediaContent(reference2, parameters);
                                                                           }, cacheControl);
        }

        /// <summary>
        /// Requires an authenticated identity unless the configuration disables checks on internal
        /// media. The exception becomes a 401 in RequestContent.
        /// </summary>
        private void VerifyGlobalAccess()
        {
            if(CoreConfigurationSection.Instance.DisableAuthenticationCheckOnInternalMedia)
                return;

            if(AuthenticatedUser?.Principal?.Identity == null || !AuthenticatedUser.Principal.Identity.IsAuthenticated)
                throw new UnauthorizedAccessException("Operation requires authentication");
        }

        /// <summary>
        /// Skipped when checks are disabled or the reference has no MediaVersion. A null VaultId
        /// becomes 0, which VerifyVaultAccess rejects.
        /// </summary>
        private void VerifyItemAccess(DbMediaContentReference dbMediaContentReference)
        {
            if(CoreConfigurationSection.Instance.DisableAuthenticationCheckOnInternalMedia || dbMediaContentReference.MediaVersion == null)
                return;
            int vaultId = dbMediaContentReference.MediaVersion.MediaItem.VaultId.GetValueOrDefault();
            VerifyVaultAccess(vaultId);
        }

        private void VerifyVaultAccess(int vaultId)
        {
            // This exception is not an UnauthorizedAccessException, so RequestContent's general
            // catch turns it into a 500.
            if(vaultId == 0)
                throw new QuasaRoCoreException("MediaItem is not attached to any vault.");

            // Any role other than VaultRoles.None grants read access to the vault.
            if(VaultService.GetVaultAccessForUser(AuthenticatedUser, vaultId) == VaultRoles.None)
                throw new UnauthorizedAccessException(string.Format("CurrentUser has no access to vault {0}", vaultId));
        }

        /// <summary>
        /// The order matters. The global check runs before the lookup, a null reference gives 404,
        /// and the item check runs after the lookup because it needs the reference's vault. Content
        /// is not produced here: HttpContentResult receives a function that is called later with a
        /// range. That function does not run inside this try, so these catch blocks do not map its
        /// exceptions.
        /// </summary>
        private ActionResult RequestContent(string id, bool verifyUserAccess, Func<string, DbMediaContentReference> referenceFunction, Func<DbMediaContentReference, Range, MediaContent> contentFunction, string cacheControl)
        {
            try
            {
                if(verifyUserAccess)
                    VerifyGlobalAccess();
                // Passes the id and the caller's reference function to
                // MediaStreamUtil.GetContentReference. Redirect exceptions thrown by the function
                // are caught below.
                DbMediaContentReference dbMediaContentReference = MediaStreamUtil.GetContentReference(id, referenceFunction);
                if(dbMediaContentReference == null)
                    return new HttpNotFoundResult("Media not found");
                if(verifyUserAccess)
                    VerifyItemAccess(dbMediaContentReference);

                HttpContentResult httpContentResult = new HttpContentResult();
                httpContentResult.MediaContentReference = dbMediaContentReference;
                httpContentResult.ContentFunction = (reference, range) =>
                                                    {
                                                        // Default content from MediaStreamUtil takes
                                                        // priority, and the range is cut out locally by
                                                        // ApplyRange. Without it, contentFunction is asked
                                                        // for the range directly.
                                                        MediaContent defaultContent = MediaStreamUtil.GetDefaultContent(reference);
                                                        if(defaultContent != null)
                                                            defaultContent = ApplyRange(defaultContent, range);
                                                        else
                                                            defaultContent = contentFunction(reference, range);

                                                        // The fallback value is only written into a blank
                                                        // CacheControl on binary content. A value the
                                                        // content set itself, such as the zip archive's
                                                        // "no-cache", is kept.
                                                        if(!string.IsNullOrWhiteSpace(cacheControl))
                                                        {
                                                            BinaryHttpMediaContent httpContent = defaultContent as BinaryHttpMediaContent;
                                                            if(httpContent != null && string.IsNullOrWhiteSpace(httpContent.CacheControl))
                                                                httpContent.CacheControl = cacheControl;
                                                        }

                                                        return defaultContent;
                                                    };

                return httpContentResult;
            }
            catch(QuasaRoMediaContentRedirectException ex)
            {
                Log.Debug(string.Format("Redirect content from {0} to {1}", Request.Url, ex.Location));
                // Location and Permanent come from the exception thrown in the reference function.
                return new RedirectResult(ex.Location, ex.Permanent);
            }
            catch(UnauthorizedAccessException ex)
            {
                // Both access checks end here and give a 401 without detail.
                Log.Debug("Unauthorized access attempt", ex);
                return new HttpUnauthorizedResult("Access is denied");
            }
            catch(Exception ex)
            {
                // Anything else is logged with the id and returns a bare 500.
                Log.Error("Error WriteContentToResponse, Id:'" + id + "'.", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, "Internal server error");
            }
        }

        /// <summary>
        /// Returns the content unchanged for Range.All, for non-binary content, when there is no
        /// source, or when the source already covers exactly this range. Otherwise it copies the
        /// requested bytes into a new buffered source that keeps the total length.
        /// </summary>
        private MediaContent ApplyRange(MediaContent content, Range range)
        {
            if(range == Range.All)
                return content;

            BinaryHttpMediaContent binaryHttpMediaContent = content as BinaryHttpMediaContent;
            if(binaryHttpMediaContent == null)
                return content;

            IMediaContentSource source = binaryHttpMediaContent.ContentSource;
            if(source == null)
                return content;

            if(source.Offset == range.Offset && source.Length == range.Length)
                return content;

            long offset = range.Offset;
            long length = range.Length;
            // A negative offset asks for the last bytes of the content. Example: with TotalLength
            // 1000 and offset -200, the length becomes 200 and the offset 800.
            if(offset < 0)
            {
                length = -offset;
                offset = source.TotalLength - length;
            }

            // A zero length means "to the end". Example: with offset 100 and TotalLength 1000, the
            // length is 900.
            if(length == 0)
            {
                length = source.TotalLength - range.Offset;
            }

            // The whole source is read with GetBytes before the slice is copied. Array.Copy throws
            // when offset plus length runs past the end of those bytes.
            byte[] partialBytes = new byte[length];
            Array.Copy(source.GetBytes(), offset, partialBytes, 0, length);

            // The copy constructor carries over the other properties. Setting Offset and
            // TotalLength records where the slice sits in the full content.
            return new BinaryHttpMediaContent(binaryHttpMediaContent)
                   {
                       ContentSource = new BufferedMediaContentSource(partialBytes)
                                       {
                                           Offset = offset,
                                           TotalLength = source.TotalLength
                                       }
                   };
        }
        
        /// <summary>
        /// Queries one item in one format and attaches PublishInfo, which carries the current
        /// username, the posted text and URL, and a new group id. The link defaults to the
        /// conversion URL and is replaced by an embed URL when the conversion's renderer is an
        /// IEmbeddedMediaRenderer. It throws when the item or the conversion is missing.
        /// </summary>
        [Authorize, HttpPost, Route("media-get-externalLink")]
        public ActionResult GetPublishedLinkAndEmbedCode(GetPublishedLinkAndEmbedCodeRequest request)
        {
            MediaItemQuery query = new MediaItemQuery
                                   {
                                       Filter =
                                       {
                                           Id = {request.MediaItemId}
                                       },
                                       Populate =
                                       {
                                           DisableHtml = true,
                                           MediaFormats =
                                           {
                                               new MediaFormatBase
                                               {
                                                   Id = request.MediaFormatId
                                               }
                                           },
                                           PublishInfo = new PublishInfo("QuasaRo_PublishMedia", new PublishDetailsData
                                                                                                    {
                                                                                                        Text = request.Text,
                                                                                                        User = IvSecurity.CurrentUser.Username,
                                                                                                        Url = request.Url,
                                                                                                        GroupId = Guid.NewGuid().ToString()
                                                                                                    })
                                       },
                                       MediaUrlBase = Request.Url?.GetLeftPart(UriPartial.Authority)
                                   };
            // MediaUrlBase is the request's scheme and authority, or null when the request has no
            // Url.
            MediaItem mediaItem = MediaService.Find(query).FirstOrDefault();

            if(mediaItem == null)
                throw new QuasaRoException(string.Format("Media item {0} was not found", request.MediaItemId));
            Media publishMediaConversion = mediaItem.MediaConversions.FirstOrDefault();
            if(publishMediaConversion == null)
                throw new QuasaRoException(string.Format("Media item {0} can not be converted to format {1}", request.MediaItemId, request.MediaFormatId));

            GetPublishedLinkAndEmbedCodeResponse response = new GetPublishedLinkAndEmbedCodeResponse
                                                            {
                                                                EmbedCode = MediaRenderer.RenderMedia(publishMediaConversion),
                                                                Link = publishMediaConversion.Url
                                                            };

            if(MediaRenderer.GetRenderer(publishMediaConversion.RendererId) is IEmbeddedMediaRenderer)
            {
                RenderContext context = new RenderContext(publishMediaConversion);
                response.Link = context.CreateEmbedUrl();
            }

            return Json2(response);
        }

        /// <summary>
        /// ValidateInput(false) lets the bound model hold markup-like values without request
        /// validation rejecting them. A MediaFormatId of 0 or less builds an ad-hoc web format from
        /// the posted effects JSON together with an extra ImageFormat. A positive id uses the
        /// stored format.
        /// </summary>
        [Authorize, ValidateInput(false), Route("media-externalLink")]
        public ActionResult ExternalLink(ExternalLinkModel externalLinkModel)
        {
            MediaFormatBase format;
            ImageFormat links = null;
            bool hasAllLink = false;

            if(externalLinkModel.MediaFormatId <= 0)
            {
                // When deserialization gives null, neither format gets any effects.
                List<Effect> effects = JsonConverter.Default.Deserialize<List<Effect>>(externalLinkModel.Effects);

                format = new WebMediaFormat();
                if(externalLinkModel.InputFormat != null)
                    format.MediaFormatOutputType = externalLinkModel.InputFormat.MediaFormatOutputType;

                if(effects != null)
                    ((WebMediaFormat)format).Effects.AddRange(effects);

                // This second format has the same effects. Its output type falls back to the
                // configured default when no input format was posted.
                links = new ImageFormat
                        {
                            MediaFormatOutputType = externalLinkModel.InputFormat?.MediaFormatOutputType ?? QuasaRoCommonConfigUtil.Options.DefaultMediaFormatOutputType
                        };
                if(externalLinkModel.InputFormat is ImageFormat imageFormat)
                {
                    links.CompressionQuality = imageFormat.CompressionQuality;
                    links.Dpi = imageFormat.Dpi;
                    // hasAllLink is set only when an ImageFormat input carries a compression
                    // quality or a DPI.
                    if(links.CompressionQuality != null || links.Dpi != null)
                        hasAllLink = true;
                }

                if(effects != null)
                    links.Effects.AddRange(effects);

            }
            else
            {
                format = new MediaFormatBase {Id = externalLinkModel.MediaFormatId};
            }

            // When no MediaIds list is posted, the single MediaId becomes a one-item list.
            if(externalLinkModel.MediaIds == null)
                externalLinkModel.MediaIds = new[] {externalLinkModel.MediaId};

            MediaItemQuery query = new MediaItemQuery
                                   {
                                       Filter =
                                       {
                                           Id = externalLinkModel.MediaIds
                                       },
                                       Populate =
                                       {
                                           MediaFormats = new List<MediaFormatBase>() { format },
                                           DisableHtml = true
                                       },
                                       MediaUrlBase = externalLinkModel.MediaUrlBase
                                   };

            // The extra format is added after the main one, so it is the second format requested.
            if(links != null)
                query.Populate.MediaFormats.Add(links);

            List<MediaItem> items = MediaService.Find(query);

            if(items == null || items.Count == 0)
                throw new QuasaRoException(string.Format("Media item {0} was not found", externalLinkModel.MediaId));

            externalLinkModel.MediaItem = items;
            // Uses the first non-null conversion of the first item. First throws when every
            // conversion is null or the list is empty.
            externalLinkModel.Media = items[0].MediaConversions.First(c => c != null);

            // When hasAllLink is set and a second conversion exists, the model shows that
            // conversion instead.
            if(hasAllLink && items[0].MediaConversions.Count > 1)
            {
                externalLinkModel.Media = items[0].MediaConversions[1];
            }

            QuasaRo.Core.Common.Services.IApplicationInstanceCache cache = IVObjectFactory.GetInstance<QuasaRo.Core.Common.Services.IApplicationInstanceCache>();

            // RequirePublishDetails comes from the first distinct vault that has Settings, and the
            // loop stops there. If no vault has Settings, the value bound from the request is
            // kept.
            foreach(int vaultId in items.Select(m => m.VaultId).Distinct())
            {
                Vault v = cache.GetVault(vaultId, false, false);
                if(v.Settings != null)
                {
                    externalLinkModel.RequirePublishDetails = v.Settings.RequirePublishDetails;
                    break;
                }
            }

            return PartialView(externalLinkModel);
        }
    }
}
