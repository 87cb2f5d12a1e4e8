/*
 * Organize view item with populated metadata and a thumbnail scaled to fit within 300 pixels wide.
 */
using QuasaRo.Client.Descriptors;
using QuasaRo.Client.Descriptors.Effects;
using QuasaRo.Common.Data;
using System;

namespace QuasaRo.UI.Mvc.Models
{
	[Serializable]
	[MediaItem(PopulateFields.Metadata)]
	public class OrganizeItem : MediaItem
	{
		[ResizeEffect(ResizeMode = ResizeMode.ScaleToFit, Width = 300)]
		public Thumbnail Thumbnail { get; set; }
	}
}
