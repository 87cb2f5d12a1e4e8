/*
 * Renders a single media reference as a web-forms property control and converts it to and from its
 * stored string form. When the control is built, it asks the base class for published HTML and
 * falls back to an empty-state placeholder, which is shown only in edit mode. RenderThumbnails
 * works out the thumbnail for a reference. It either queries the media service and loads the vault
 * role, or parses a cache string passed in. It returns that cache string and clears the reference
 * when only the default image is available. A lazily built default thumbnail format is shared per
 * closed generic type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using EPiServer.Core;
using EPiServer.Shell.ObjectEditing;
using QuasaRo.Client;
using QuasaRo.Client.Query;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using QuasaRo.EPiServer.Common;
using EPiEditing = EPiServer.Editor.PageEditing;

namespace QuasaRo.EPiServer
{
	[ClientEditor(ClientEditingClass = "QuasaRo.EpiServer.PropertyMediaControl")]
	public class PropertyMediaControl<T> : PropertyMediaControlBase<T>
        where T : MediaReference, new()
    {
        /// <summary>
        /// The default thumbnail is at most 279 by 199 pixels. These constants feed both the
        /// protected default properties and the lazily built format.
        /// </summary>
        private const int ThumbnailWidth = 279;
        private const int ThumbnailHeight = 199;
        private const ResizeMode ThumbnailResizeMode = ResizeMode.ScaleToFit;
        /// <summary>
        /// Built on first access and then reused, so the resize effect is only turned into a format
        /// once per closed type T.
        /// </summary>
        private static readonly Lazy<ThumbnailFormat> LazyDefaultThumbnailFormat = new Lazy<ThumbnailFormat>(() => MediaFormatUtil.GetThumbnailFormatWithEffects(new ResizeEffect(ThumbnailWidth, ThumbnailHeight, ThumbnailResizeMode)));

        protected override int DefaultThumbnailWidth
        {
            get { return ThumbnailWidth; }
        }
        protected override int DefaultThumbnailHeight
        {
            get { return ThumbnailHeight; }
        }
        protected override ResizeMode DefaultThumbnailResizeMode
        {
            get { return ThumbnailResizeMode; }
        }
        public override ThumbnailFormat DefaultThumbnailFormat
        {
            get { return LazyDefaultThumbnailFormat.Value; }
        }

        /// <summary>
        /// Fills the control for display. Published media HTML wins. Otherwise the placeholder
        /// appears in edit mode and nothing is added outside it.
        /// </summary>
        protected override void CreateDefaultControlsInner()
        {
            var value = this.PropertyData.Value as T;
            // An Id of zero or less counts as no media, so no published HTML is requested.
            if (value != null && value.Id > 0)
            {
                var html = GetPublishedMediaHtml(value, this.CurrentSettings);
                // An empty or null HTML result also falls through to the placeholder path below.
                if (!string.IsNullOrEmpty(html))
                {
                    this.Controls.Add(new LiteralControl(html));
                    return;
                }
            }

            // The placeholder text comes from the "emptytext" translation, and its inline image is
            // embedded in the markup.
            if (EPiEditing.PageIsInEditMode)
            {
                this.Controls.Add(new LiteralControl("<div class=\"ivEmptyActions\" style=\"text-align: center; padding-top: 170px; width: 100%; display: inline-block; background-position: 50% 30px; background-repeat: no-repeat; background-image: url(data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAIMAAABtCAIAAAANsUXDAAAAGXRFWHRTb2Z0d2FyZQBBZG9iZSBJbWFnZVJlYWR5ccllPAAAAyBpVFh0WE1MOmNvbS5hZG9iZS54bXAAAAAAADw/eHBhY2tldCBiZWdpbj0i77u/IiBpZD0iVzVNME1wQ2VoaUh6cmVTek5UY3prYzlkIj8+IDx4OnhtcG1ldGEgeG1sbnM6eD0iYWRvYmU6bnM6bWV0YS8iIHg6eG1wdGs9IkFkb2JlIFhNUCBDb3JlIDUuMC1jMDYwIDYxLjEzNDc3NywgMjAxMC8wMi8xMi0xNzozMjowMCAgICAgICAgIj4gPHJkZjpSREYgeG1sbnM6cmRmPSJodHRwOi8vd3d3LnczLm9yZy8xOTk5LzAyLzIyLXJkZi1zeW50YXgtbnMjIj4gPHJkZjpEZXNjcmlwdGlvbiByZGY6YWJvdXQ9IiIgeG1sbnM6eG1wPSJodHRwOi8vbnMuYWRvYmUuY29tL3hhcC8xLjAvIiB4bWxuczp4bXBNTT0iaHR0cDovL25zLmFkb2JlLmNvbS94YXAvMS4wL21tLyIgeG1sbnM6c3RSZWY9Imh0dHA6Ly9ucy5hZG9iZS5jb20veGFwLzEuMC9zVHlwZS9SZXNvdXJjZVJlZiMiIHhtcDpDcmVhdG9yVG9vbD0iQWRvYmUgUGhvdG9zaG9wIENTNSBXaW5kb3dzIiB4bXBNTTpJbnN0YW5jZUlEPSJ4bXAuaWlkOjgyOUJBNUUxNkExRjExRTI5MUU3RjRCNkIyNDI5NEI5IiB4bXBNTTpEb2N1bWVudElEPSJ4bXAuZGlkOjgyOUJBNUUyNkExRjExRTI5MUU3RjRCNkIyNDI5NEI5Ij4gPHhtcE1NOkRlcml2ZWRGcm9tIHN0UmVmOmluc3RhbmNlSUQ9InhtcC5paWQ6ODI5QkE1REY2QTFGMTFFMjkxRTdGNEI2QjI0Mjk0QjkiIHN0UmVmOmRvY3VtZW50SUQ9InhtcC5kaWQ6ODI5QkE1RTA2QTFGMTFFMjkxRTdGNEI2QjI0Mjk0QjkiLz4gPC9yZGY6RGVzY3JpcHRpb24+IDwvcmRmOlJERj4gPC94OnhtcG1ldGE+IDw/eHBhY2tldCBlbmQ9InIiPz6VPNUCAAAGRklEQVR42uyd6XbaMBCFDTiLyfL+rwmGxGm23qJTlxJL1jIzkszMj55TMCTo02yXkbP6/v5u1AqwtS7BpGGDDsPw8vIi9hNbXfQLe39/f3t7w7/mv/f39+v1WknI2efn56+TfX19nT+ORwBDSUhEIeMEHx8fkxfgKSXBa1h6E4XcNQtcBFe2bask6J0AABBzEI48X4LrlQRjKg56IfitVislQZCKwSC6c8IL8Q53d3dKgiUVB5mSYEzFoe8J39psNkpi3lDkmIbAPxWHukXXdUqCJRWfG/b77e3tzc3Nfr+3VVBKgisVw1ARAQBywBh5AGMSqkk8eFZJ/FfJwBJTMVoEAMDKXpSneNDmXqCuJMhS8Xq9Nk5g0/Ww1njqQn0awyAeZxIEKyBBlYpvT+azqXHZMAy2vM0kQxVNgjAVwwn8m2QlQZ+KYRGSEeDhVZN5CL8bkyBYEAnuVBwayhw6+WJJyKTiUBKvr6+Tvw+TIJiThHwqDg1u2B823yWXofKQyJWKQwFPkmh4BEFREtlTcWi+AexJf+UQBCVIFJWKI7KFzS1oZSheEgWm4usiUXIqDt0ENkEQn5FWECQmUUUqDjIxQZCGRF2pOMjEBMGkz1xvKg4NkgIyVCSJ2lNx9SRMKgaDSW8NcnnjBE0NJiMIrjw3NUkqHl2hzCjkjsO2zZf+ceBVf7KjQCr+6VjNgiz945i1bVlTsVp8nuAY21ILIEGbivEmkueilkMCDI7HI2FXbBOT1WZIRBdhZXbFFZNw6FyVdsUV5wnsax8S6V0xXn618NxBux0zLRbIUS9RCdTb7fZqSSAfO1a4PY/4Nmhd18mcv7xm+xdkHF+RA6aulByJzclsmoc223Ik1C0KIuEobNzZRo2YBDDYqiNzokbXS4iEO0CphiFKAs2zrWtD0l7YVwsl9tgXbmEbt+I+f/mTPUIi/jWz2dglCJ5L1bjayXZabPDNZkZXv8hMQDIMA2CgUS98CIEgOjV/BUHbAgnkbbQvfd/bfhAex7NMx9/LImHcIlfeRiA6HA7uhIRncc3CqmrrSVhbY8H9xSrij09dgGtsM0jpW6EgEkYQlHcLcxssz4tpJ05GQ37KIihY814W5QPR339xcSW5GmYmWpi8LZJEFkEwtF+h7W/GQQh8QPk21lULyrtFaLShjU7AML6hvFu4SMgLgqFdAmFXcTFrylcRxJCQFwRD+2eqGWeEo5/NLEhI1lEze0pYEHTXbP6ldkpcOt9tkm6xnt2kwoJg13U+64trqHQXeIPjxhBibjEfZ4XdAuAfHh5mL9tutyTHoY2W5agIJiW4j5NJk3CEC6YKCmHn6enJ5ot4/PHx0T+IuUuv2fnd81lhrD6u3+12fd/bRNL4HOmzScVOwp5HxefnZ1PPjLvPqOKEZ1Kxmj5KIlYfi2DON567Be19VLxqFceEINyC6ZAWPuT9yZjisjkl5Xml7XES1/SNTu4qpdJJA5+45CONiOaJJp8gyGfAkF74mQAlSqJZ1iiUkflIHIuwgvIlsZgJQdrzToRCQ4Buswy3OB6PhCGF8IMHkFjAhCDVH0HgCFABJGqfEJyU+coJUGGqctUVFG1cykzC3GLHVtIJTwhij/uvgmc7HfdrkLxz8DcthQzOgnrf94fDwWenu2W+QtwimIS8IGjDYADgh+52O8ePxmWJp80LJZF9QvDnaJpZa9u8GuISd9gkabZjvgfO6BYGw2RcxibY7/cXEdJf5svuFjEkMgqC2PuO+t3oeuPULInMJ9bixZBwC4J8bgEMPlsPqAADKRrXi5Vz6QEqckpFvoIKGpI033pKNpvpzXYkCWFBEMtafueYCD5+csvhFrSbEQyyDKoKp4p4Eg5BkFbsrOWmXYkBKp6EQxAk9HfupqycAJU0V0r4ffpkNVIXhpwkHIJgoiHt13h+K0UNTF1Hjr8aXfUxumi3SCVBHqAAAH1ZvUfws5FwCIJXiCGl2SY47+95D0HPDdWerKnZsJMipqcJPvPsPQSDoLLWYyUbQeUTdPxEjZEEUwWlJGLMIQiqiZJQtyiIxDXfHJnEyOpFIwjOKsN6j012EsYtZhda/y4Fe3RqOAVBJaF5u1oS2uKVQoJWEFQS6haLIKF/MqcUEioIRq6b3kG/EPstwABl6gPAb4fOhAAAAABJRU5ErkJggg==);\"><p style=\"font-weight: bold;\">" + Translate("emptytext") + "</p></div>"));
            }
        }

        #region Editing interface

        /// <summary>
        /// CMS 7 edits the property in its dojo editor (see PropertyMediaEditorDescriptor), so there are no web-forms
        /// edit controls to create.
        /// </summary>
        protected override void CreateEditControlsInner(HtmlGenericControl table, HtmlGenericControl tr, string virtualPath)
        {
        }

        /// <summary>
        /// Yields null rather than an empty string when there is no value, so the stored form of
        /// "no media" stays null.
        /// </summary>
        protected override string DataToString()
        {
            if (this.Value != null)
            {
                return this.Value.ToString();
            }
            return null;
        }

        /// <summary>
        /// Accepts two input forms. A bare integer becomes a new T with only Id set, for example
        /// "42" gives Id 42. Any other text goes to MediaReferenceBase.Parse&lt;T&gt;.
        /// </summary>
        protected override object StringToData(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;
            int mediaId;
            // The leading '{' check sends brace-prefixed text straight to the full parser, even if
            // it would otherwise parse as a number.
            if ((value[0] != '{') && int.TryParse(value, out mediaId))
            {
                var mediaValue = new T();
                mediaValue.Id = mediaId;
                return mediaValue;
            }
            try
            {
                return MediaReferenceBase.Parse<T>(value);
            }
            catch (Exception e)
            {
                // A parse failure is logged and the method returns null instead of throwing, so a
                // bad stored value reads as empty.
                Log.Error("Error parsing value for PropertyMedia " + value, e);
            }
            return null;
        }
        #endregion

        #region QuasaRo interface

        /// <summary>
        /// The value is passed by ref so the caller can see it set to null when no real thumbnail
        /// could be found. A non-empty thumbnailCache skips the service call entirely and is
        /// returned unchanged.
        /// </summary>
        public override string RenderThumbnails(ref T value, string virtualPath, string thumbnailCache)
        {
            MediaCacheItem cacheItem = null;
            if (value != null)
            {
                // Only an empty cache string triggers the remote lookup. Otherwise the cached item
                // is parsed further down.
                if (string.IsNullOrEmpty(thumbnailCache))
                {
                    var currentClient = ClientFactory.GetSdkClient();

                    ThumbnailFormat thumbnailFormat = null;
                    try
                    {
                        thumbnailFormat = DefaultThumbnailFormat;
                        ResizeEffect originalResizeEffect;
                        // The default format is replaced when the default effect cannot be used or
                        // the reference carries its own effects. The new format applies the
                        // reference's effects first and then the resize effect reported by
                        // CanUseDefaultThumbnailEffect.
                        if (!CanUseDefaultThumbnailEffect(out originalResizeEffect) || value.Effects != null && value.Effects.Count > 0)
                        {
                            var effectsFormat = new ThumbnailFormat();
                            effectsFormat.Effects.AddRange(value.Effects);
                            effectsFormat.Effects.Add(originalResizeEffect);
                            thumbnailFormat = effectsFormat;
                        }

                        // Asks for this one Id, populated with the thumbnail format, a plain
                        // ImageFormat, storage information and publish info for the SDK client's
                        // publish identifier.
                        var query = new MediaItemQuery { Filter = { Id = { value.Id } } };
                        query.Populate.MediaFormats.Add(thumbnailFormat);
                        query.Populate.MediaFormats.Add(new ImageFormat { });
                        query.Populate.StorageInformation = true;
                        query.Populate.PublishInfo = new PublishInfo(currentClient.PublishIdentifier, null);
                        var imageService = currentClient.CreateChannel<IMediaService>();
                        var mediaItem = imageService.Find(query).FirstOrDefault();
                        // This exception is caught by the general handler below and only logged,
                        // so a missing item ends with the default image.
                        if (mediaItem == null)
                            throw new ApplicationException("Cannot find MediaItem with id " + (Value != null ? Value.Id.ToString() : "null"));

                        //Use current user client to load Vault-object to read VaultRole
                        var currentUserClient = ClientFactory.GetCurrentUserClient();
                        // Single() throws if the vault does not resolve to exactly one result, and
                        // that is handled like any other lookup failure.
                        Vault vault = currentUserClient
                            .Load<Vault>(mediaItem.VaultId)
                            .Include(x => x.CurrentUserRole)
                            .Single();
                        cacheItem = CreateMediaCacheItem(mediaItem);
                        cacheItem.VaultRole = vault.CurrentUserRole;
                    }
                    catch (QuasaRo.Common.License.LicenseException)
                    {
                        // License failures always reach the caller rather than degrading to the
                        // default image.
                        throw;
                    }
                    catch (Exception e)
                    {
                        // An unreachable endpoint is rethrown. A null thumbnailFormat means the
                        // failure happened while getting the default format, before any query, and
                        // is rethrown too. Everything else is logged.
                        if (e is System.ServiceModel.EndpointNotFoundException || thumbnailFormat == null)
                            throw;
                        Log.Error("Cannot set url for media " + value.Id + " and format " + thumbnailFormat.Id + ". " + e.Message, e);
                    }
                }
                else
                    cacheItem = MediaCacheItem.Parse(thumbnailCache);
            }
            if (cacheItem == null)
            {
                // The fallback image path is relative to the virtual path, for example "/ui"
                // becomes "/ui/images/propertymedia-default.png".
                var filename = VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(virtualPath), "images/propertymedia-default.png");
                cacheItem = new MediaCacheItem(0, 0, new QuasaRo.Common.Data.Image { Width = 30, Height = 31, Url = filename, ContentType = "image/png" });
            }
            // The same path is rebuilt here so that a fallback item, or a parsed cache pointing at
            // the default image, clears the caller's reference.
            if (cacheItem.Thumb.Url.Equals(VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(virtualPath), "images/propertymedia-default.png")))
                value = null;
            // Only a freshly computed item is serialized. A cache string that came in is passed
            // back as it was.
            if (string.IsNullOrEmpty(thumbnailCache))
                thumbnailCache = cacheItem.ToString();
            return thumbnailCache;
        }
        #endregion
    }
}
