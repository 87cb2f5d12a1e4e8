/*
 * Renders a media list property both for viewing and for editing. In view mode it builds a ul of
 * published media HTML and skips references whose HTML is empty. In edit mode it lays out a list
 * with a disabled placeholder item, a remove link and an insert link. It then registers the shared
 * list script once per page and starts a QuasaRo.PropertyMediaList script object bound to those
 * controls' client ids and the thumbnail settings. RenderThumbnails builds the JSON thumbnail
 * cache. GetFormatIdList first asks the media service to prepare one thumbnail format per effect
 * set, and then a single query fetches every referenced item with those formats. The default
 * thumbnail format is built lazily once per closed generic type and is shared by its instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.UI;
using EPiServer.Core;
using System.Web.UI.WebControls;
using System.Web;
using System.Web.UI.HtmlControls;
using QuasaRo.Client;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Data.Query;
using QuasaRo.EPiServer.Common;
using QuasaRo.EPiServer.Common.Helpers;
using QuasaRo.Common.Services;
using Image = System.Web.UI.WebControls.Image;

namespace QuasaRo.EPiServer
{
	public class PropertyMediaListControl<T> : PropertyMediaControlBase<MediaReferenceList<T>> 
		where T : MediaReference, new()
	{
	    private const int ThumbnailWidth = 141;

	    private const int ThumbnailHeight = 104;

        private const ResizeMode ThumbnailResizeMode = ResizeMode.ScaleToFit;

        private static readonly Lazy<ThumbnailFormat> LazyMediaListThumbnailFormat = new Lazy<ThumbnailFormat>(() => MediaFormatUtil.GetThumbnailFormatWithEffects(new Effect[]
        {
            new ResizeEffect(ThumbnailWidth, ThumbnailHeight, ThumbnailResizeMode)
        }));

		private Image _defaultThumbnail;
		private HtmlGenericControl _mediaList;
		private HyperLink _aRemove;

		public override TableRowLayout RowLayout
		{
			get
			{
				return TableRowLayout.Wide;
			}
		}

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
	        // The lazy format holds a single 141 by 104 ScaleToFit resize. It is created on first
	        // access and reused after that.
	        get { return LazyMediaListThumbnailFormat.Value; }
	    }

	    protected override void CreateDefaultControlsInner()
		{
			// A value that is not a MediaReferenceList<T>, or a list that is empty, renders
			// nothing.
			var imageReferenceList = PropertyData.Value as MediaReferenceList<T>;

			if (imageReferenceList == null || imageReferenceList.Count == 0)
			{
				return;
			}

            var sb = new StringBuilder();
            sb.Append("<ul>");
			foreach(T mediaReference in imageReferenceList)
			{
                // References with no published HTML are left out, so the list can have fewer items
                // than references. If every reference is left out, an empty ul is rendered.
                string mediaHtml = GetPublishedMediaHtml(mediaReference, CurrentSettings);
               

                if (!string.IsNullOrEmpty(mediaHtml))
                {
                    sb.Append("<li>");                    
                    sb.Append(mediaHtml);
                    sb.Append("</li>");
                }
			}
            sb.Append("</ul>");
            Controls.Add(new LiteralControl(sb.ToString()));
		}

		protected override void CreateEditControlsInner(HtmlGenericControl table, HtmlGenericControl tr, string virtualPath)
		{
			table.Attributes.Add("class", "propertymedialist-table");

			var element = new HtmlGenericControl("td");
			_mediaList = new HtmlGenericControl("ul");
			_mediaList.Attributes.Add("class", "propertymedialist");

			// The first list item is the placeholder, marked ui-state-disabled, and holds the
			// default thumbnail image.
			var li = new HtmlGenericControl("li");
			li.Attributes.Add("class", "ui-state-disabled");
	
			var thumbContainer = new HtmlGenericControl("span");
			thumbContainer.Attributes.Add("class", "propertymedialist-thumbnail-container");
			li.Controls.Add(thumbContainer);

			_defaultThumbnail = new Image();
			_defaultThumbnail.Attributes.Add("class", "propertymedialist-thumbnail propertymedialist-thumbnail-add");
			
			// A trailing slash is added before combining, so both '/modules' and '/modules/' give
			// '/modules/images/propertymedia-default.png'.
			_defaultThumbnail.ImageUrl = VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(virtualPath), "images/propertymedia-default.png");
			thumbContainer.Controls.Add(_defaultThumbnail);
	
			_mediaList.Controls.Add(li);

			element.Controls.Add(_mediaList);
			tr.Controls.Add(element);

			// A second row is appended to the table to hold the remove link and the insert link.
			tr = new HtmlGenericControl("tr");
			element = new HtmlGenericControl("td");
			element.Attributes.Add("class", "propertymedialist-button-row");
			
			var removeText = new HtmlGenericControl("span") { InnerText = global::EPiServer.Core.LanguageManager.Instance.Translate("/quasaroepiservercms/propertymedialist/clearbuttontext") };
   

			_aRemove = new HyperLink();

			_aRemove.Controls.Add(removeText);
			
			var aInsert = new HyperLink
			{
				 Text = global::EPiServer.Core.LanguageManager.Instance.Translate("/quasaroepiservercms/propertymedialist/insert")
			};
			aInsert.Attributes.Add("class", "propertymedia-btn propertymedia-btn-insert");
			
		  
			tr.Controls.Add(element);
			table.Controls.Add(tr);

			element.Controls.Add(_aRemove);
			element.Controls.Add(aInsert);

			

            ScriptHelper.GenerateMediaPropertyClientScript(CurrentPage.LanguageID);

			//Generate the client js for this control
			if (!Page.ClientScript.IsStartupScriptRegistered("QuasaRo.PropertyMediaList"))
			{
				// The fixed key and the prior check let several list properties on one page load
				// this script only once.
				Page.ClientScript.RegisterStartupScript(GetType(), "QuasaRo.PropertyMediaList", ScriptHelper.GenerateScriptForSource("scripts/QuasaRo.PropertyMediaList.js"));
			}

		    // The default format's id is used unless CanUseDefaultThumbnailEffect declines it. In
		    // that case a format is built around the effect it returns. Either way, thumbEffect
		    // also supplies the property thumbnail size below.
		    int thumbnailFormatId = DefaultThumbnailFormat.Id;
		    ResizeEffect thumbEffect;

		    if (!CanUseDefaultThumbnailEffect(out thumbEffect))
		    {
		        var thumbnailFormat = MediaFormatUtil.GetThumbnailFormatWithEffects(new Effect[] { thumbEffect });
		        thumbnailFormatId = thumbnailFormat.Id;
		    }
			 
			// Placeholders 0 to 6 hold client ids and the format id. Placeholders 7 to 9 hold the
			// target size and resize mode, and 10 to 12 hold the thumbnail effect's size and
			// resize mode, with enums written as ints. Doubled braces become literal braces under
			// string.Format.
			var js = string.Format(
			@"<script type=""text/javascript""><!--
	$(document).ready(function(){{
		new QuasaRo.PropertyMediaList({{
			hiddenFieldId:{0},
			thumbnailHiddenFieldId:{1},
			mediaListId:{2},
			defaultThumbnailId:{3},
			removeLinkId:{4},
			thumbnailFormatId:{5},
			inserLinkId:{6},
			targetWidth:{7},
			targetHeight:{8},
			resizeMode:{9},
			propertyThumbnailWidth:{10},
			propertyThumbnailHeight:{11},
			propertyThumbnailResizeMode:{12}	
		}});
	}});		                     
	--></script>",
			ScriptHelperBase.QuoteString(HiddenFieldId),
            ScriptHelperBase.QuoteString(ThumbnailHiddenFieldId),
		    ScriptHelperBase.QuoteString(_mediaList.ClientID),
		    ScriptHelperBase.QuoteString(_defaultThumbnail.ClientID),
		    ScriptHelperBase.QuoteString(_aRemove.ClientID),
            thumbnailFormatId,
            ScriptHelperBase.QuoteString(aInsert.ClientID),
		    TargetWidth,
		    TargetHeight,
            (int)TargetResizeMode,
            thumbEffect.Width,
            thumbEffect.Height,
            (int)thumbEffect.ResizeMode);

			// Keying by ClientID gives each control instance its own startup block.
			Page.ClientScript.RegisterStartupScript(GetType(), ClientID, js);
		}

		protected override string DataToString()
		{
			// A missing or empty list becomes null, not an empty string.
			return this.Value == null || Value.Count == 0 ? null : Value.ToString();
		}

		protected override object StringToData(string value)
		{
			// An empty string gives null, which mirrors DataToString's output for an empty list.
			if (string.IsNullOrEmpty(value))
				return null;
			return new MediaReferenceList<T>(value);
		}

		/// <summary>
		/// The url of the placeholder thumbnail shown for an empty list.
		/// </summary>
		public string GetDefaultThumbnailUrl(string virtualPath)
		{
			return VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(virtualPath), "images/propertymedia-default.png");
		}

		/// <summary>
		/// The thumbnail cache of the list: a json list of <see cref="MediaCacheItem"/>, one per reference that still
		/// finds its media, with the thumbnail in the format <see cref="GetFormatIdList"/> gives it.
		/// </summary>
		public override string RenderThumbnails(ref MediaReferenceList<T> value, string virtualPath, string thumbnailCache)
		{
			// A non-empty cache string is returned unchanged, without calling the media service.
			if (!string.IsNullOrEmpty(thumbnailCache))
				return thumbnailCache;

			var cacheItems = new List<MediaCacheItem>();
			if (value != null && value.Count > 0)
			{
				var sdkClient = ClientFactory.GetSdkClient();
				// formatIds runs parallel to value, so formatIds[i] is the thumbnail format id for
				// the i-th reference.
				var formatIds = GetFormatIdList(sdkClient, value);

				var query = new MediaItemQuery();
				foreach (T mediaReference in value)
					query.Filter.Id.Add(mediaReference.Id);
				// Distinct keeps a shared format, such as the one used by every reference without
				// effects, from being requested more than once.
				foreach (var formatId in formatIds.Distinct())
					query.Populate.MediaFormats.Add(new MediaFormatBase { Id = formatId });
				query.Populate.MediaFormats.Add(new ImageFormat());
				query.Populate.PublishInfo = new PublishInfo(sdkClient.PublishIdentifier, null);

				// references is the same list as value and is used inside the lambda below.
				var references = value;
				var mediaItems = sdkClient.CreateChannel<IMediaService>().Find(query).ToList();
				for (int i = 0; i < value.Count; i++)
				{
					// Matching is by Id, so duplicate references each find the same item. Items
					// that are not found are logged and skipped, so the cache can have fewer
					// entries than the list.
					var mediaItem = mediaItems.FirstOrDefault(m => m.Id == references[i].Id);
					if (mediaItem == null)
					{
						Log.Error("Cannot find MediaItem with id " + value[i].Id);
						continue;
					}
					cacheItems.Add(CreateMediaCacheItem(mediaItem, formatIds[i]));
				}
			}
			// A null or empty value serialises an empty list of cache items.
			return MediaCacheItem.ToJson(cacheItems);
		}

	    private int[] GetFormatIdList(Client.Client sdkClient, MediaReferenceList<T> mediaReferences)
	    {            
	        // Position 0 of formats is the plain thumbnail format: either the default one, or a
	        // new one holding only the effect that CanUseDefaultThumbnailEffect returned.
	        ThumbnailFormat format = DefaultThumbnailFormat;
            ResizeEffect thumbEffect;

            if (!CanUseDefaultThumbnailEffect(out thumbEffect))
            {
                var thumbFormat = new ThumbnailFormat();
                thumbFormat.Effects.Add(thumbEffect);
                format = thumbFormat;
            }	        

            var formats = new List<ThumbnailFormat> { format };
	        // indexList first holds positions in formats, and is later overwritten with the
	        // service's format ids.
	        var indexList = new int[mediaReferences.Count];	      

	        for (int i = 0; i < mediaReferences.Count; i++)
	        {
	            T mediaReference = mediaReferences[i];
	            // References without effects all share position 0.
	            if (mediaReference.Effects == null || mediaReference.Effects.Count == 0)
	            {
	                indexList[i] = 0;
	                continue;
	            }

	            // Each reference with effects gets a format of its own: its effects followed by
	            // the thumbnail resize. Example: references [none, crop, none] give formats
	            // [thumb, crop+thumb] and positions [0, 1, 0].
	            var effectsFormat = new ThumbnailFormat();
                effectsFormat.Effects.AddRange(mediaReference.Effects);
                effectsFormat.Effects.Add(thumbEffect);
	            formats.Add(effectsFormat);

                indexList[i] = formats.Count - 1;
	        }
	       
	        var query = new MediaItemPopulationQuery();
	        query.MediaFormats.AddRange(formats);
	        IMediaService service = sdkClient.CreateChannel<IMediaService>();
	        // The response's MediaFormats are read by the positions built above, so this relies on
	        // them coming back in the order they were sent.
	        var response = service.PreparePopulateQuery(query);

	        for (int i = 0; i < indexList.Length; i++)
	        {
	            int formatIndex = indexList[i];
	            MediaFormatBase mediaFormat = response.MediaFormats[formatIndex];
	            // Continuing the example, if ids 7 and 9 come back, positions [0, 1, 0] become ids
	            // [7, 9, 7].
	            indexList[i] = mediaFormat.Id;
	        }
	        
	        return indexList;
	    }	    
	}
}
