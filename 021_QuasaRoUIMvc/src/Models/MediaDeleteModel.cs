using System;
using System.Collections.Generic;
using QuasaRo.Client;
using QuasaRo.Client.Descriptors;
using QuasaRo.Client.Descriptors.Effects;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;

namespace QuasaRo.UI.Mvc.Models;
// This model is used to hold information about an item about
// to be deleted. And will then show a preview of the item,
// with a deletion warning

[Serializable]
public class MediaDeleteModel
{
    public string ImageUrl { get; set; }

    public List<string> WarningMessage { get; set; }

    public int MediaItemId { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public string MediaItemName { get; set; }

    /// <summary>
    /// Media item loaded with a 200 pixel preview for the delete warning.
    /// </summary>
    [MediaItem(PopulateFields.Thumbnail)]
    public class DeleteItem : MediaItem
    {
        // Thumbnail image     
        [ResizeEffect(Width = 200)]
        internal Thumbnail DeletePreview { get; set; }
    }
}
