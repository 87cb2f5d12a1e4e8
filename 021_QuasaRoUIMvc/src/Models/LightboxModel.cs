/*
 * Holds the lightbox media items. Items never returns null, because a null backing list is
 * replaced with an empty one on read. An item with no download flag counts as non-downloadable.
 */
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Client.Descriptors;
using QuasaRo.Client.Descriptors.Effects;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Models;

public class LightboxModel
{
    private List<LightboxMediaItem> _lightBoxItems;
    public List<LightboxMediaItem> Items
    {
        get => _lightBoxItems ?? (_lightBoxItems = new List<LightboxMediaItem>());
        set => _lightBoxItems = value;
    }
    public bool ContainsNonDownloadableItems => Items.Any(m => !m.CanBeDownloaded.GetValueOrDefault());
}
