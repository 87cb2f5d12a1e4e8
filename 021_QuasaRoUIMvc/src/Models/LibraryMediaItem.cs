/*
 * Library grid item that builds its CSS class string from several sources: permissions, the
 * command-line parameters held in the cookie, asset state flags, content type and the media
 * renderer. The item's populated metadata plus three widths of scaled thumbnails are carried
 * alongside.
 */
using QuasaRo.Client.Descriptors;
using QuasaRo.Client.Descriptors.Effects;
using QuasaRo.Common.Data;
using QuasaRo.Common.Html;
using QuasaRo.UI.Mvc.Core;
using Valnomex.CookieStorage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuasaRo.UI.Mvc.Models
{
	[Serializable]
	[MediaItem(PopulateFields.Metadata)]
	public class LibraryMediaItem : MediaItem
	{
		public Media OriginalMedia { get; set; }

        private string _contentType;
		public string ContentType
		{
			// A value set explicitly takes priority; otherwise the original media's content type
			// is used.
			get { return _contentType ?? OriginalMedia?.ContentType; }
			set { _contentType = value; }
		}

		public string StateCssClass
		{
			get
			{
				List<string> cssClasses = new List<string>();

				if (CanBeDownloaded == true)
					cssClasses.Add("download");
				
				// "&&" binds tighter than "||". So "insert" is added when the first FormatId is
				// above zero, or when InsertMultiple has any value even with no FormatId.
				CommandLineParameters cmdLine = CookieStorage<CommandLineParameters>.Current;
				if (cmdLine.FormatId?.Any() == true && cmdLine.FormatId.First() > 0 || cmdLine.InsertMultiple.HasValue)
					cssClasses.Add("insert");

				if (Access >= VaultRoles.Contribute)
					cssClasses.Add("contribute");

				if(CanBeMoved)
					cssClasses.Add("move");

				if(CanBeShared)
					cssClasses.Add("share");

				if (State.HasFlag(AssetStates.MediaShared))
					cssClasses.Add("shared");

				if (IsVideo)
					cssClasses.Add("video");

				if (OriginalMedia?.RendererId == LegacyAzureMediaPlayerEmbedMediaRenderer.RendererId)
					cssClasses.Add("azurevideo");

				if (OriginalMedia?.RendererId == LantavanPlayEmbedMediaRenderer.RendererId)
					cssClasses.Add("playvideo");

				// Classes are joined in the order they were added. For example, a downloadable
				// shared video gives "download shared video".
				if (cssClasses.Any())
					return String.Join(" ", cssClasses);

				return string.Empty;
			}
		}

		public bool IsSelected { get; set; }

		/// <summary>
		/// Each thumbnail is scaled to fit within 200, 300 or 400 pixels of width; the original has
		/// no resize effect.
		/// </summary>
		[ResizeEffect(ResizeMode = ResizeMode.ScaleToFit, Width = 200)]
		public Thumbnail ThumbnailSmall { get; set; }

		[ResizeEffect(ResizeMode = ResizeMode.ScaleToFit, Width = 300)]
		public Thumbnail ThumbnailMedium { get; set; }

		[ResizeEffect(ResizeMode = ResizeMode.ScaleToFit, Width = 400)]
		public Thumbnail ThumbnailLarge { get; set; }

		public Thumbnail ThumbnailOriginal { get; set; }

		public List<AssetSymbol> AssetSymbols { get; set; }

		public bool CanBeMoved { get; set; }

		public bool CanBeShared { get; set; }

		/// <summary>
		/// The check is case-insensitive, so "Video/MP4" counts. A null content type gives false.
		/// </summary>
		public bool IsVideo => ContentType?.ToLower().StartsWith("video/") == true;

		public bool HasAssetSymbols => AssetSymbols?.Any() == true;
	}
}
