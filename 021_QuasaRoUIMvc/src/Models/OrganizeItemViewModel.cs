/*
 * Edit form model for one organize item. The constructor copies ids, name, category ids and
 * version, flags duplicates, and builds MetadataViewModel entries from the item's metadata sorted
 * by name. After a post back, CopyNonEditableValues can be called again to refill read-only fields
 * into the bound Metadata list. Validate runs each entry's checks under indexed prefixes, and
 * CreateMetadata turns the edited entries back into typed Metadata objects. Categories travel to
 * and from the form as a comma-separated string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;

namespace QuasaRo.UI.Mvc.Models;

[Serializable]
public class OrganizeItemViewModel
{
    public OrganizeItemViewModel()
    {
    }

    public OrganizeItemViewModel(OrganizeItem item)
    {
        Id = item.Id;
        VaultId = item.VaultId;
        // item.Categories must not be null here, and only the category ids are kept.
        SelectedCategories = item.Categories.Select(c => c.Id).ToList();
        Name = item.Name;
        VersionId = item.VersionId;

        CanBeAnalyzed = false;
        MaxTagLength = 32;

        // Sorts the source item's list in place, case-insensitively under the current UI culture,
        // so the Metadata list built below comes out in name order.
        item.Metadata?.Sort((metadata, metadata1) => string.Compare(metadata.Name, metadata1.Name, true, System.Threading.Thread.CurrentThread.CurrentUICulture));

        // The item is a duplicate only when some duplicate version id is lower than the current
        // version. Duplicates [3,7] with current 5 give true, and [7] gives false.
        IsDuplicate = item.DuplicateVersionId is { Count: > 0 } &&
                      item.DuplicateVersionId.Any(i => i < item.CurrentVersionId);

        CopyNonEditableValues(item);
    }

    public int Id { get; set; }

    public string Name { get; set; }

    public int VaultId { get; set; }

    public List<int> SelectedCategories { get; set; }

    public bool IsDuplicate { get; set; }

    public int VersionId { get; set; }
    public bool CanBeAnalyzed { get; set; }

    public int MaxTagLength { get; set; }

    public string SelectedCategoriesString
    {
        get
        {
            if (SelectedCategories == null ||
                SelectedCategories.Count == 0)
            {
                return string.Empty;
            }

            // Joins the ids with commas and no spaces, so [4,12] gives "4,12".
            return SelectedCategories.Select(i => i.ToString()).Aggregate((a, b) => a + "," + b);
        }
        set
        {
            // Blank and non-numeric pieces are skipped and duplicates are kept, so " 4, x,,12,4"
            // gives [4,12,4]. A null or blank value clears the selection to an empty list.
            List<int> parsed = new List<int>();
            if (!string.IsNullOrWhiteSpace(value))
            {
                foreach (string strValue in value.Split(new []{','}))
                {
                    if (!string.IsNullOrWhiteSpace(strValue) &&
                        int.TryParse(strValue.Trim(), out int intValue))
                    {
                        parsed.Add(intValue);
                    }
                }
            }

            SelectedCategories = parsed;
        }
    }

    public List<MetadataViewModel> Metadata { get; set; }

    public string ThumbnailUrl { get; set; }

    /// <summary>
    /// True only when both named connection strings are non-empty.
    /// </summary>
    public bool ImageAnalyzerIsActive =>
        !string.IsNullOrEmpty(ConnectionStringUtil.GetConnectionString("AzureTranslator")) &&
        !string.IsNullOrEmpty(ConnectionStringUtil.GetConnectionString("CognitiveServices"));

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext, string prefix)
    {
        var results = new List<ValidationResult>();
        // Metadata must not be null here. Each entry gets a prefix such as "Item.Metadata[2].", so
        // its errors attach to the matching form field.
        for (int index = 0; index < Metadata.Count; index++)
        {
            MetadataViewModel m = Metadata[index];
            var validationResults = m.Validate(validationContext, $"{prefix}{nameof(Metadata)}[{index}].");
            results.AddRange(validationResults);
        }

        return results;
    }

    public void CopyNonEditableValues(OrganizeItem item)
    {
        // A freshly bound model may have no list yet, so one is created before merging.
        if (Metadata == null)
        {
            Metadata = new List<MetadataViewModel>();
        }

        ThumbnailUrl = item.Thumbnail?.Url;

        if (item.Metadata is { Count: > 0 })
        {
            var newMetadatas = new List<MetadataViewModel>();
            foreach (Metadata metadata in item.Metadata)
            {
                // Entries are matched by definition id. An existing bound entry keeps its edited
                // Value and has only its read-only fields refreshed, while a definition not yet
                // present gets a new entry. SingleOrDefault throws if the list already holds two
                // entries with the same id.
                MetadataViewModel existing = Metadata.SingleOrDefault(m => m.MetadataDefinitionId == metadata.MetadataDefinitionId);
                if (existing == null)
                {
                    newMetadatas.Add(new MetadataViewModel(metadata));
                }
                else
                {
                    existing.CopyNonEditableValues(metadata);
                }
            }

            // Appending after the loop means lookups see only the entries present before this
            // call, so a definition id repeated in item.Metadata is added once per occurrence.
            Metadata.AddRange(newMetadatas);
        }
    }

    public List<Metadata> CreateMetadata()
    {
        var metadatas = new List<Metadata>();
        foreach (var viewEditable in Metadata)
        {
            Metadata md;
            // Switches on the Type string set by MetadataViewModel.CopyNonEditableValues. Any
            // other type, including null on an entry never filled from a Metadata, throws
            // NotImplementedException.
            switch (viewEditable.Type)
            {
                case "MetadataString":
                    md = new MetadataString
                        {
                            StringValue = viewEditable.StringValue,
                        };
                    break;
                case "MetadataLongString":
                    // Long strings share the StringValue slot, and the 255-character check in
                    // MetadataViewModel.Validate does not apply to them.
                    md = new MetadataLongString
                        {
                            LongStringValue = viewEditable.StringValue,
                        };
                    break;
                case "MetadataBoolean":
                    md = new MetadataBoolean
                        {
                            BooleanValue = viewEditable.BooleanValue,
                        };
                    break;
                case "MetadataDateTime":
                    md = new MetadataDateTime
                    {
                        DateTimeValue = viewEditable.DateTimeValue,
                    };
                    break;
                case "MetadataDecimal":
                    md = new MetadataDecimal
                        {
                            DecimalValue = viewEditable.DecimalValue,
                        };
                    break;
                case "MetadataInteger":
                    md = new MetadataInteger
                        {
                            IntegerValue = viewEditable.IntegerValue,
                        };
                    break;
                default:
                    throw new NotImplementedException("Conversion to Metadata of type " + viewEditable.Type + " is not implemented");
            }

            // Only the definition id and the value are carried over; the name and other
            // descriptive fields are not.
            md.MetadataDefinitionId = viewEditable.MetadataDefinitionId;

            metadatas.Add(md);
        }

        return metadatas;
    }
}
