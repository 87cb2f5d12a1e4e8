/*
 * Information view for one media item. It holds the vault name, who added the item and when, its
 * symbol metadata, and publish details flattened from the item's publish information.
 * InformationMedia asks for the item's thumbnail at widths 200, 300 and 400 through attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using QuasaRo.Client.Descriptors;
using QuasaRo.Client.Descriptors.Effects;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Models;

[Serializable]
public class MetadataInformationViewModel
{
    public string VaultName { get; set; }

    public InformationMedia Media { get; set; }

    public DateTime DateAdded { get; set; }

    public string AddedBy { get; set; }

    public List<PublishDetailsViewModel> PublishDetailsInfo
    {
        get
        {
            // Media must be set before this property is read, since it is dereferenced directly.
            List<PublishInformation> publishInfos = Media.PublishInformation;

            if (publishInfos == null)
            {
                return null;
            }

            // Publish entries without Media are dropped. Each remaining entry yields one row per
            // detail, or a single detail-less row when it has none. Distinct then removes rows
            // that AllFieldsExceptUrlComparer treats as equal.
            return publishInfos.Where(pi => pi.Media != null)
                .SelectMany((PublishInformation p) =>
                {
                    if (p.PublishDetails?.Count > 0)
                    {
                        return p.PublishDetails.Select(d => new PublishDetailsViewModel(p, d)).ToList();
                    }

                    return new List<PublishDetailsViewModel> { new PublishDetailsViewModel(p, null) };
                })
                .Distinct(PublishDetailsViewModel.AllFieldsExceptUrlComparer)
                .ToList();
        }
    }

    public IEnumerable<Metadata> SymbolMetadatas { get; set; }
}

[MediaItem(PopulateFields.Thumbnail)]
[Serializable]
public class InformationMedia : MediaItem
{
    [ResizeEffect(Width = 200)]
    public Thumbnail ThumbnailSmall { get; set; }

    [ResizeEffect(Width = 300)]
    public Thumbnail ThumbnailMedium { get; set; }

    [ResizeEffect(Width = 400)]
    public Thumbnail ThumbnailLarge { get; set; }
}
