/*
 * Maps media items onto caller-defined types through metadata and media-format mappings, and
 * builds the population query that fetches what those mappings need. UpdateCachedPopulateQuery
 * takes a query whose Metadata and MediaFormats lists line up index by index with the mappings,
 * copies the resolved ids into the mappings and caches a rebuilt query. Populate then creates one
 * object per media item, or one per reference in reference order. It copies MediaItem data when
 * the target is a MediaItem and sets each mapped property. Conversions are picked either by format
 * id or through a precomputed index table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Lib.Reflection;
using Microsoft.Extensions.Logging;

namespace QuasaRo.Client.Descriptors
{
  [Serializable]
  public class MediaItemTypeDescriptor
  {
    private static ILogger _logger;

    /// <summary>
    /// The logger is static, so it is created on first use and then shared by all descriptors.
    /// </summary>
    private static ILogger Logger => _logger ?? (_logger = LogUtil.Logger<MediaItemTypeDescriptor>());

    private IList<MetadatMapping> _metadataMappings;
    private IList<MediaFormatMapping> _mediaFormatMappings;
    /// <summary>
    /// Set only by UpdateCachedPopulateQuery; CachedPopulateQuery returns Clone() of it, or null
    /// before the first update.
    /// </summary>
    private MediaItemPopulationQuery _cachedPopulateQuery;

    public MediaItemAttribute MediaItemAttribute { get; set; }

    public IList<MetadatMapping> MetadataMappings => _metadataMappings ?? (_metadataMappings = new List<MetadatMapping>());

    public IList<MediaFormatMapping> MediaFormatMappings => _mediaFormatMappings ?? (_mediaFormatMappings = new List<MediaFormatMapping>());
    public MediaItemPopulationQuery CachedPopulateQuery => _cachedPopulateQuery?.Clone();

    /// <summary>
    /// False when any mapping still had an unresolved id at the last update.
    /// </summary>
    internal bool IsCachedPopulateQueryComplete { get; set; }

    /// <summary>
    /// Starts a new query and turns on each section whose flag is set in Populate. For example,
    /// Categories | Shared sets those two to true and the other four to false. With no attribute,
    /// every section keeps its default.
    /// </summary>
    public MediaItemPopulationQuery CreatePopulationQueryBase()
    {
      var query = new MediaItemPopulationQuery();

      var mediaItemAttribute = MediaItemAttribute;
      if (mediaItemAttribute != null)
      {
        query.CanBeDownloaded = (mediaItemAttribute.Populate & PopulateFields.CanBeDownloaded) == PopulateFields.CanBeDownloaded;
        query.Categories = (mediaItemAttribute.Populate & PopulateFields.Categories) == PopulateFields.Categories;   

        query.Agreements = (mediaItemAttribute.Populate & PopulateFields.Agreements) == PopulateFields.Agreements;
        query.DisableHtml = (mediaItemAttribute.Populate & PopulateFields.DisableHtml) == PopulateFields.DisableHtml;
        query.Access = (mediaItemAttribute.Populate & PopulateFields.Access) == PopulateFields.Access;
        query.Shared = (mediaItemAttribute.Populate & PopulateFields.Shared) == PopulateFields.Shared;
      }

      return query;
    }

    /// <summary>
    /// Returns one T per media item in list order. A null index table means conversions are matched
    /// by MediaFormatId instead.
    /// </summary>
    public List<T> Populate<T>(IList<MediaItem> mediaItems, int[,] itemMediaFormatPropertyIndex) where T : new()
    {
      var result = new List<T>();

      InnerPopulate(null, mediaItems, result, itemMediaFormatPropertyIndex, ()=> new T());

      return result;
    }

    internal IList Populate(Type type, IList<MediaItemReference> mediaItemReferences, IList<MediaItem> mediaItems, int[,] itemPropertyIndex)
    {
      // The list is a List of the runtime type, built by reflection, so the caller receives a
      // correctly typed list through the non-generic IList.
      var result = Activator.CreateInstance(typeof(List<>).MakeGenericType(type)) as IList;
      InnerPopulate(mediaItemReferences, mediaItems, result, itemPropertyIndex, ()=> Activator.CreateInstance(type));

      return result;
    }

    /// <summary>
    /// Here result holds the input media items and list is the output. With references, the output
    /// has one entry per reference in reference order; otherwise it follows the media items.
    /// </summary>
    private void InnerPopulate(IList<MediaItemReference> mediaItemReferences, IList<MediaItem> result, IList list, int[,] itemMediaFormatPropertyIndex, Func<object> activator)
    {
      if (mediaItemReferences != null)
      {
        for (var i = 0; i < mediaItemReferences.Count; i++)
        {
          var id = mediaItemReferences[i].Id;
          // Linear search for each reference. If several items share an id, the first one wins.
          var mediaItem = result.FirstOrDefault(r => r.Id == id);
          if (mediaItem == null)
          {
            // A null placeholder keeps output positions aligned with the references.
            list.Add(null);
            continue;
          }

          // The reference position i is passed as the row into the index table, so its rows follow
          // the references, not the items.
          CreateItem(list, itemMediaFormatPropertyIndex, activator, mediaItem, i);
        }
      }
      else
      {
        for (var i = 0; i < result.Count; i++)
        {
          var mediaItem = result[i];
          CreateItem(list, itemMediaFormatPropertyIndex, activator, mediaItem, i);
        }
      }
    }

    private void CreateItem(IList list, int[,] itemMediaFormatPropertyIndex, Func<object> activator, MediaItem mediaItem, int index)
    {
      var item = activator.Invoke();

      // When the target is itself a MediaItem, the source data is copied in first, and the mapped
      // properties are then set on top of it.
      var inst = item as MediaItem;
      if (inst != null)
      {
        mediaItem.CopyTo(inst);
      }

      // Set metadata
      foreach (var metadatMapping in MetadataMappings)
      {
        var metadataValue = FindMetadataValue(metadatMapping.MetadataDefinitionId, mediaItem.Metadata);
        // Metadata that is absent or has a null value leaves the property at its default. A
        // duplicate match throws from FindMetadataValue.
        if (metadataValue == null) continue;


        metadatMapping.Property.SetValue(item, metadataValue, null);
      }

      // Set mediaformat
      for (var i = 0; i < MediaFormatMappings.Count; i++)
      {
        var map = MediaFormatMappings[i];
        if (itemMediaFormatPropertyIndex == null)
        {
          // Without an index table, the first non-null conversion whose MediaFormatId equals the
          // mapping's id is used.
          var media = mediaItem.MediaConversions.FirstOrDefault(c => c != null && c.MediaFormatId == map.MediaFormatId);
          if (media == null)
          {
            Logger?.LogWarning(
              $"Unable to assign mediainformation to property {map.Property.GetFullName()}. There were no matching MediaConversion with FormatId: {map.MediaFormatId}");
            continue;
          }

          // A conversion of the wrong runtime type is logged and skipped, and the property keeps
          // its default.
          if (!map.Property.PropertyType.IsInstanceOfType(media))
          {
            Logger?.LogWarning(
              $"Unable to assign mediainformation to property {map.Property.GetFullName()}. The found conversion {map.MediaFormatId} of media item {media.Id} was of wrong type. Expected {map.Property.PropertyType.FullName} but was {media.GetType().FullName}");
            continue;
          }

          map.Property.SetValue(item, media, null);
          continue;
        }


        // The row is the item's or reference's position, the column is the mapping's position, and
        // the value indexes MediaConversions. For example, table[2,0] = 3 assigns the fourth
        // conversion of the third item to the first mapping.
        var indexValue = itemMediaFormatPropertyIndex[index, i];

        Media currentMedia = null;
        // An index at or past Count is handled like a missing conversion.
        if (indexValue < mediaItem.MediaConversions.Count)
          currentMedia = mediaItem.MediaConversions[indexValue];
        if (currentMedia == null)
        {
          Logger?.LogWarning(
            $"Unable to assign mediainformation to property {map.Property.GetFullName()}. No media found at index {indexValue}.");
          continue;
        }
        if (!map.Property.PropertyType.IsInstanceOfType(currentMedia))
        {
          Logger?.LogWarning(
            $"Unable to assign mediainformation to property {map.Property.GetFullName()} wrong type. The found conversion {currentMedia.MediaFormatId} of media item {currentMedia.Id} was of wrong type. Expected {map.Property.PropertyType.FullName} but was {currentMedia.GetType().FullName}");
          continue;
        }

        map.Property.SetValue(item, currentMedia, null);
      }

      // The item is added even when some properties could not be set, so the output count matches
      // the input.
      list.Add(item);
    }

    /// <summary>
    /// Returns the Value of the single metadata entry with this definition id. It returns null when
    /// the list is null or nothing matches, and a second match throws.
    /// </summary>
    internal object FindMetadataValue(int id, IEnumerable<Metadata> list)
    {
      if (list == null)
        return null;

      Metadata found = null;
      foreach (var metadata in list.Where(metadata => IsMatch(id, metadata)))
      {
        if (found != null)
        {
          throw new FindMediaItemParserException("Ambigous match. MetadataAttribute matches more than one metadata: " + id);
        }

        found = metadata;
      }

      return found?.Value;
    }

    private bool IsMatch(int id, Metadata metadata)
    {
      // Null entries in the metadata list never match.
      if (metadata == null)
        return false;

      return id == metadata.MetadataDefinitionId;
    }

    /// <summary>
    /// populateQuery.Metadata[i] feeds MetadataMappings[i] and MediaFormats[i] feeds
    /// MediaFormatMappings[i], so both lists need at least as many entries as there are mappings.
    /// </summary>
    internal void UpdateCachedPopulateQuery(MediaItemPopulationQuery populateQuery)
    {
      bool isComplete = true;
      for (var i = 0; i < MetadataMappings.Count; i++)
      {
        var metadataDefinitionId = populateQuery.Metadata[i].Filter.MetadataDefinitionId;
        // An id that is null or 0 counts as unresolved: the mapping keeps its previous id and the
        // result is marked incomplete.
        if (!metadataDefinitionId.HasValue || metadataDefinitionId == 0)
          isComplete = false;
        else
        {
          MetadataMappings[i].MetadataDefinitionId = metadataDefinitionId.Value;
        }
      }

      for (var i = 0; i < MediaFormatMappings.Count; i++)
      {
        if (populateQuery.MediaFormats[i].Id == 0)
          isComplete = false;
        else
        {
          MediaFormatMappings[i].MediaFormatId = populateQuery.MediaFormats[i].Id;
        }
      }

      // The cached query is rebuilt from the mappings rather than taken from the input, so it
      // holds only the ids plus the attribute's flags.
      var query = CreatePopulationQueryBase();
      foreach (var metadata in MetadataMappings)
      {
        // Metadata mappings still at id 0 are left out, while media formats are added whatever
        // their id.
        if (metadata.MetadataDefinitionId == 0)
          continue;

        query.Metadata.Add(new MetadataQuery { Filter = {MetadataDefinitionId = metadata.MetadataDefinitionId}});
      }
      foreach (var mediaFormat in MediaFormatMappings)
      {
        query.MediaFormats.Add(new MediaFormatBase { Id = mediaFormat.MediaFormatId });
      }

      // The cached query and the completeness flag are replaced together, and the flag reflects
      // only this call.
      _cachedPopulateQuery = query;
      IsCachedPopulateQueryComplete = isComplete;
    }
  }
}
