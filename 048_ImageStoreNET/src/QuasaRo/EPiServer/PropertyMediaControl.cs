/*
 * Implements an EPiServer media-reference property for both view and edit mode. In view mode it
 * renders the published media HTML for a stored reference. In edit mode it builds a table holding
 * a hidden-until-ready thumbnail and clear, edit and insert links. It then registers startup
 * scripts that create a client-side QuasaRo.PropertyMedia object, passing it those controls'
 * client IDs and the thumbnail sizes. Values are converted to and from strings for storage.
 * RenderThumbnails writes to the _thumbnail field, which only CreateEditControlsInner creates, so
 * it depends on the edit controls having been built.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using EPiServer.Editor;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Diagnostics;
using QuasaRo.Common.Services;
using QuasaRo.EPiServer.Common;
using QuasaRo.EPiServer.Common.Helpers;
using QuasaRo.Client;
using QuasaRo.Client.Query;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Util;

namespace QuasaRo.EPiServer
{
	public class PropertyMediaControl<T> : PropertyMediaControlBase<T> where T : MediaReference, new()
	{
		/// <summary>
		/// These are the default thumbnail box in pixels and its resize mode. The same three
		/// constants feed both the overrides below and the lazily built default format, so changing
		/// one changes both.
		/// </summary>
		private const int ThumbnailWidth = 279;
		private const int ThumbnailHeight = 199;
		private const ResizeMode ThumbnailResizeMode = ResizeMode.ScaleToFit;

		protected override int DefaultThumbnailWidth {
			get { return ThumbnailWidth; }
		}

		protected override int DefaultThumbnailHeight {
			get { return ThumbnailHeight; }
		}

		protected override ResizeMode DefaultThumbnailResizeMode {
			get { return ThumbnailResizeMode; }
		}

		protected override ThumbnailFormat DefaultThumbnailFormat {
			get { return LazyDefaultThumbnailFormat.Value; }
		}

		protected override void CreateDefaultControlsInner()
		{
			// A missing value, or an id of zero or less, counts as no media, so nothing is
			// rendered.
			var media = PropertyData.Value as T;
			if (media == null || media.Id <= 0)
				return;
            string html = GetPublishedMediaHtml(media, CurrentSettings);
			// The literal is only added when the published HTML is non-empty.
			if (!string.IsNullOrEmpty(html))
				Controls.Add(new LiteralControl(html));
		}

		protected override string DataToString()
		{
			// The reference's own ToString is the stored form, and StringToData reads it back.
			if (Value == null)
				return null;

			return Value.ToString();
		}

		protected override object StringToData(string value)
		{
			if (string.IsNullOrEmpty(value))
				return null;

            int mediaId;
			// A bare number such as "42" becomes a new T with only Id 42 set. Text starting with
			// '{', or anything else int.TryParse rejects such as "abc", goes to the full parser.
			if (value[0] != '{' && int.TryParse(value, out mediaId))
			{
				var media = new T();
				media.Id = mediaId;
				return media;
			}

			// Parse failures are logged and give null instead of throwing, so a bad stored value
			// reads as an empty property.
			try
			{
				return MediaReferenceBase.Parse<T>(value);
			}
			catch (Exception ex)
			{
				Log.Error("Error parsing value for PropertyMedia " + value, ex);
			}
			return null;
		}

		/// <summary>
		/// These fields are set in CreateEditControlsInner. Their ClientIDs are handed to the
		/// client script, and _thumbnail also receives the URL from RenderThumbnails.
		/// </summary>
		private System.Web.UI.WebControls.Image _thumbnail;
		private HyperLink _aRemove;
		private HyperLink _aEdit;

		/// <summary>
		/// As a static field of a generic class, one Lazy exists per closed type T. The format is
		/// fetched on first access and reused afterwards.
		/// </summary>
		private static readonly Lazy<ThumbnailFormat> LazyDefaultThumbnailFormat = new Lazy<ThumbnailFormat>(() =>
		                                                                                                     MediaFormatUtil.
		                                                                                                     	GetThumbnailFormatWithEffects
		                                                                                                     		(new ResizeEffect(
		                                                                                                     			ThumbnailWidth,
		                                                                                                     			ThumbnailHeight,
		                                                                                                     			ThumbnailResizeMode)));

		protected override void CreateEditControlsInner(HtmlGenericControl table, HtmlGenericControl tr, string virtualPath)
		{
			table.Attributes.Add("class", "propertymedia-table");
			var column = new HtmlGenericControl("td");

			var outerThumbnailContainer = new HtmlGenericControl("span");
			outerThumbnailContainer.Attributes.Add("class", "propertymedia-outer-thumbnail-container");

			var thumbnailContainer = new HtmlGenericControl("span");
			thumbnailContainer.Attributes.Add("class", "propertymedia-thumbnail-container");
			outerThumbnailContainer.Controls.Add(thumbnailContainer);

			column.Controls.Add(outerThumbnailContainer);

			_thumbnail = new System.Web.UI.WebControls.Image();
			_thumbnail.Attributes.Add("class", "propertymedia-thumbnail");
			_thumbnail.Attributes.Add("style", "visibility:hidden"); //we will show image when it's ready
			thumbnailContainer.Controls.Add(_thumbnail);
		
			tr.Controls.Add(column);

			// An empty second cell is added to the caller's row. Then tr is reassigned to a fresh
			// row for the buttons, which is appended to the table. The original row is only filled
			// here, never added to the table.
			column = new HtmlGenericControl("td");
			tr.Controls.Add(column);
			tr = new HtmlGenericControl("tr");
			column = new HtmlGenericControl("td");

			var clearText = new HtmlGenericControl("span") { InnerText = global::EPiServer.Core.LanguageManager.Instance.Translate("/quasaroepiservercms/propertymedia/clearbuttontext") };
			_aRemove = new HyperLink();
			// Remove and edit start with the disabled class. None of the three links gets a
			// NavigateUrl here, so their behaviour depends on the client script that receives
			// their IDs.
			_aRemove.Attributes.Add("class", "propertymedia-btn propertymedia-remove propertymedia-btn-disabled");
			_aRemove.Controls.Add(clearText);

			var editText = new HtmlGenericControl("span") { InnerText = global::EPiServer.Core.LanguageManager.Instance.Translate("/quasaroepiservercms/propertymedia/editbuttontext") };
			_aEdit = new HyperLink();
			_aEdit.Attributes.Add("class", "propertymedia-btn propertymedia-edit propertymedia-btn-disabled");
			_aEdit.Controls.Add(editText);

			var aInsert = new HyperLink { Text = global::EPiServer.Core.LanguageManager.Instance.Translate("/quasaroepiservercms/propertymedia/insert") };
			aInsert.Attributes.Add("class", "propertymedia-btn");

			tr.Controls.Add(column);
			table.Controls.Add(tr);

			column.Controls.Add(_aRemove);
			column.Controls.Add(_aEdit);
			column.Controls.Add(aInsert);

			// Client script is generated for the current page's language. The shared PropertyMedia
			// script file is then registered once per page under a fixed key.
			ScriptHelper.GenerateMediaPropertyClientScript(CurrentPage.LanguageID);

			//script for this control
			if (!Page.ClientScript.IsStartupScriptRegistered("QuasaRo.PropertyMedia"))
				Page.ClientScript.RegisterStartupScript(GetType(), "QuasaRo.PropertyMedia", ScriptHelper.GenerateScriptForSource("scripts/QuasaRo.PropertyMedia.js"));

			// The default format id is sent unless the property settings call for a different
			// thumbnail effect. In that case a format carrying that effect is looked up and its id
			// is used instead. The out effect is assigned either way, and its width, height and
			// mode are also passed to the script.
			var thumbnailFormatId = DefaultThumbnailFormat.Id;

			ResizeEffect propertyThumbnailEffect;
			if (!CanUseDefaultThumbnailEffect(out propertyThumbnailEffect))
			{
				var thumbnailFormat = MediaFormatUtil.GetThumbnailFormatWithEffects(propertyThumbnailEffect);
				thumbnailFormatId = thumbnailFormat.Id;
			}

			//invoking javascript object
			var script =
				"<script type=\"text/javascript\"><!--" + "\r\n" +
				"	$(document).ready(function(){" + "\r\n" +
				"		new QuasaRo.PropertyMedia({" + "\r\n" +
                "			hiddenFieldId:" + QuasaRo.EPiServer.Common.Helpers.ScriptHelperBase.QuoteString(HiddenFieldId) + ",\r\n" +
                "			thumbnailHiddenFieldId:" + QuasaRo.EPiServer.Common.Helpers.ScriptHelperBase.QuoteString(ThumbnailHiddenFieldId) + ",\r\n" +
                "			thumbnailId:" + QuasaRo.EPiServer.Common.Helpers.ScriptHelperBase.QuoteString(_thumbnail.ClientID) + ",\r\n" +
                "			removeLinkId:" + QuasaRo.EPiServer.Common.Helpers.ScriptHelperBase.QuoteString(_aRemove.ClientID) + ",\r\n" +
                "			editLinkId:" + QuasaRo.EPiServer.Common.Helpers.ScriptHelperBase.QuoteString(_aEdit.ClientID) + ",\r\n" +
				"			thumbnailFormatId:" + thumbnailFormatId + ",\r\n" +
                "			inserLinkId:" + QuasaRo.EPiServer.Common.Helpers.ScriptHelperBase.QuoteString(aInsert.ClientID) + ",\r\n" +
				"			targetWidth:" + TargetWidth + ",\r\n" +
				"			targetHeight:" + TargetHeight + ",\r\n" +
				"			resizeMode:" + (int)TargetResizeMode + ",\r\n" +
				"			propertyThumbnailWidth:" + propertyThumbnailEffect.Width + ",\r\n" +
				"			propertyThumbnailHeight:" + propertyThumbnailEffect.Height + ",\r\n" +
				"			propertyThumbnailResizeMode:" + (int)propertyThumbnailEffect.ResizeMode + "\r\n" +
				"		});" + "\r\n" +
				"	});		                     " + "\r\n" +
				"\t--></script>";

			// Element ids are passed through QuoteString, while numbers are concatenated as they
			// are. Keying the registration by ClientID gives each property instance on the page
			// its own initialisation script.
			Page.ClientScript.RegisterStartupScript(GetType(), ClientID, script);
		}

		/// <summary>
		/// Returns the thumbnail cache string. When only the placeholder image can be shown, value
		/// is cleared through the ref parameter, so the caller sees no media.
		/// </summary>
		protected override string RenderThumbnails(ref T value, string virtualPath, string thumbnailCache)
		{
			MediaCacheItem mediaCacheItem = null;
			if (value != null)
			{
				//if there is no thumbnail cache we will generate it
				if (string.IsNullOrEmpty(thumbnailCache))
				{
					// The media service is called only when no cached thumbnail string was passed
					// in.
					var client = ClientFactory.GetSdkClient();
					try
					{
                        var thumbFormat = DefaultThumbnailFormat;

						ResizeEffect propertyThumbnailEffect;
						// A per-instance format is built when the property settings differ from
						// the default or the reference carries its own effects. It holds the
						// reference's effects followed by the property's resize effect.
						if (!CanUseDefaultThumbnailEffect(out propertyThumbnailEffect) || value.Effects != null && value.Effects.Count > 0)
						{
							var instanceThumbnailFormat = new ThumbnailFormat();
							instanceThumbnailFormat.Effects.AddRange(value.Effects);
							instanceThumbnailFormat.Effects.Add(propertyThumbnailEffect);

							thumbFormat = instanceThumbnailFormat;
						}

						// The query asks for the one item by id. It requests both the thumbnail
						// format and a plain image format, along with storage information, under
						// the client's publish identifier.
						var query = new MediaItemQuery();
						query.Filter.Id.Add(value.Id);
						query.Populate.MediaFormats.Add(thumbFormat);
						query.Populate.MediaFormats.Add(new ImageFormat());
						query.Populate.StorageInformation = true;
						query.Populate.PublishIdentifier = client.PublishIdentifier;

						var mediaService = client.CreateChannel<IMediaService>();
						var mediaItem = mediaService.Find(query).FirstOrDefault();
						// If nothing matches, this throws, and the general catch below logs the
						// error.
						if (mediaItem == null)
							throw new ApplicationException("Cannot find MediaItem with id " + (Value != null ? Value.Id.ToString() : "null"));

                        var mediaCacheItemBase = CreateMediaCacheItem(mediaItem);

						// The vault is loaded with the current user's client, so the cache item
						// records that user's role on it.
						var userClient = ClientFactory.GetCurrentUserClient();
						Vault vault = userClient.Load<Vault>(mediaItem.VaultId).
							Include(x => x.CurrentUserRole).
							Single();
						mediaCacheItemBase.VaultRole = vault.CurrentUserRole;

						mediaCacheItem = mediaCacheItemBase;
					}
					catch (QuasaRo.Common.License.LicenseException)
					{
						// License and missing-endpoint failures reach the caller. Every other
						// error is only logged, which leaves mediaCacheItem null.
						throw;
					}
					catch (System.ServiceModel.EndpointNotFoundException)
					{
						throw;
					}
					catch (Exception ex)
					{
						Log.Error(string.Format("Cannot set url for media {0} and format {1}. {2}", value.Id, DefaultThumbnailFormat.Id, ex.Message), ex);
						_thumbnail.ImageUrl = "nonexistent_" + value.Id + "_" + DefaultThumbnailFormat.Id + ".png";
					}
				}
				else
				{
					// A supplied cache string is parsed directly, with no service call.
					mediaCacheItem = MediaCacheItem.Parse(thumbnailCache);
				}
			}

			if (mediaCacheItem == null)
			{
				// This is the fallback placeholder image of 30 by 31 pixels. For example, a
				// virtualPath of "/plugin" gives "/plugin/images/propertymedia-default.png".
				var url = VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(virtualPath), "images/propertymedia-default.png");
                var image = new QuasaRo.Common.Data.Image { Width = 30, Height = 31, Url = url, ContentType = "image/png" };
				mediaCacheItem = new MediaCacheItem(0, 0, image);
			}

			_thumbnail.ImageUrl = mediaCacheItem.Thumb.Url;
			
			// A thumbnail whose URL equals the placeholder, whether just created or parsed from a
			// cache string, means there is no media, so the reference is dropped.
			if(mediaCacheItem.Thumb.Url.Equals(VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(virtualPath), "images/propertymedia-default.png")))
			{
				value = null;
			}

			// Only a newly built cache item is serialised. A cache string that was passed in is
			// returned unchanged.
			if (string.IsNullOrEmpty(thumbnailCache))
				thumbnailCache = mediaCacheItem.ToString();

			return thumbnailCache;
		}
	}
}
