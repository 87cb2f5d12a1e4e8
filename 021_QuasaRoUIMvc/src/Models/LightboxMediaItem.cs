/*
 * Lightbox item with a 200-pixel-wide thumbnail and a space-separated CSS class string built from
 * download, contribute, move and share rights.
 */
using QuasaRo.Client.Descriptors;
using QuasaRo.Client.Descriptors.Effects;
using QuasaRo.Common.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuasaRo.UI.Mvc.Models
{
	[Serializable]
	[MediaItem(Populate = PopulateFields.SenderIsAssignedUsers | PopulateFields.SenderIsConsentUsers | PopulateFields.CreateUserIdRelatedData)]
	public class LightboxMediaItem : MediaItem
	{
		public string StateCssClass
		{
			get
			{
				List<string> cssClasses = new List<string>();
				// "unavailable" and "download" exclude each other: exactly one is added, depending
				// on whether CanBeDownloaded is true.
				if (CanBeDownloaded != true)
					cssClasses.Add("unavailable");

				if (Access >= VaultRoles.Contribute)
					cssClasses.Add("contribute");

				if(CanBeMoved)
					cssClasses.Add("move");

				if(CanBeShared)
					cssClasses.Add("share");

				if (CanBeDownloaded == true)
					cssClasses.Add("download");

				if (cssClasses.Any())
					return String.Join(" ", cssClasses);

				return string.Empty;
			}
		}

		[ResizeEffect(ResizeMode = ResizeMode.ScaleToFit, Width = 200)]
		public Thumbnail LightboxThumbnail { get; set; }

		public bool CanBeMoved { get; set; }

		public bool CanBeShared { get; set; }
	}
}
