using QuasaRo.Client.Descriptors;
using QuasaRo.Client.Descriptors.Effects;
using QuasaRo.Common.Data;
using System;

namespace QuasaRo.UI.Mvc.Models
{
	[Serializable]
	[MediaItem(PopulateFields.Metadata)]
	public class PreviewMediaItem : MediaItem
	{
		/// <summary>
		/// Bounded by both 1400 wide and 900 high with the aspect ratio kept; the thumbnail below
		/// is bounded by width only.
		/// </summary>
		[ResizeEffect(ResizeMode = ResizeMode.ScaleToFit, Width = 1400, Height = 900)]
		public WebMedia VeryLargeWebMedia { get; set; }

		[ResizeEffect(ResizeMode = ResizeMode.ScaleToFit, Width = 1200)]
		public Thumbnail VeryLargeThumb { get; set; }
	}
}
