/*
 * Posted organize form for a batch of items. On validation it reloads those items through the SDK
 * client and copies their non-editable values onto the posted view models. Each item is then
 * validated with an "Items[i]." prefix so errors attach to the right form fields.
 */
using QuasaRo.Client.Descriptors;
using QuasaRo.Client.Query;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Client;
using QuasaRo.Core.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace QuasaRo.UI.Mvc.Models
{
	[Serializable]
	public class OrganizeModel : IValidatableObject
	{
		public string BatchId { get; set; }

		public System.Collections.Generic.IList<Category> AllCategories { get; set; }

		private IList<OrganizeItemViewModel> _items;
		public IList<OrganizeItemViewModel> Items
		{
			// Never returns null; a list is created on first read.
			get { return _items ?? (_items = new List<OrganizeItemViewModel>()); }
			set { _items = value; }
		}

		/// <summary>
		/// Defaults to true unless set otherwise.
		/// </summary>
		private bool _inUploadFlow = true;

		public bool InUploadFlow { get { return this._inUploadFlow; } set { this._inUploadFlow = value; } }

		public bool InMoveFlow { get; set; }

		private int? _tagsMetadataDefinitionId;
		public int TagsMetadataDefinitionId
		{
			// The id is looked up from the metadata definition cache on first read and then kept
			// for this instance.
			get { return (_tagsMetadataDefinitionId ?? (_tagsMetadataDefinitionId = IVObjectFactory.GetInstance<IMetadataDefinitionCache>().Tags.MetadataDefinitionId)).Value; }
		}

		private int? _descriptionMetadataDefinitionId;
		public int DescriptionMetadataDefinitionId
		{
			get { return (_descriptionMetadataDefinitionId ?? (_descriptionMetadataDefinitionId = IVObjectFactory.GetInstance<IMetadataDefinitionCache>().Description.MetadataDefinitionId)).Value; }
		}

		/// <summary>
		/// Returns null, not an empty list, when there are no items.
		/// </summary>
		public static IList<OrganizeItemViewModel> CreateItems(List<OrganizeItem> organizeItems)
		{
			if (organizeItems == null || organizeItems.Count == 0)
				return null;

			return organizeItems.Select(organizeItem => new OrganizeItemViewModel(organizeItem)).ToList();
		}

		public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
		{
			var errors = new List<ValidationResult>();
			int[] itemIds = Items.Select(i => i.Id).ToArray();
			QuasaRo.Client.Client client = ClientFactory.GetSdkClient();

			var q = client.Query<OrganizeItem>()
				.Include(x => x.Categories)
				.Include(x => x.Agreements)
				.Include(x => x.Metadata.Where(m => m.MetadataDefinitionId == TagsMetadataDefinitionId))
				.Include(x => x.Metadata.Where(m => m.MetadataDefinitionId == DescriptionMetadataDefinitionId));

			// In move flow, Items must hold at least one entry, because Items[0] is read. The
			// metadata included is every definition of the first item's vault, one Include per
			// definition id.
			if (InMoveFlow)
			{
				int vaultId = this.Items[0].VaultId;
				client.Load<Vault>(vaultId).Include(v => v.MetadataDefinitions).Single().MetadataDefinitions.Select(m => m.MetadataDefinition.Id).ToList().ForEach(i => q=q.Include(x => x.Metadata.Where(m => m.MetadataDefinitionId == i)));
			}
			else
			{
				// Outside move flow, only metadata defined in the item's own vault is loaded.
				q = q.Include(x => x.Metadata.Where(m => m.IsDefinedInVault));
			}

			q = q.Where(x => itemIds.Contains(x.Id));
			var mediaItems = q.ToList();

			for (int i = 0; i < Items.Count; i++)
			{
				var organizeItemViewModel = Items[i];
				// An item missing from the query results has been deleted. SingleOrDefault throws
				// if the same id appears more than once in the results.
				var mediaItem = mediaItems.SingleOrDefault(oi => oi.Id == organizeItemViewModel.Id);
				if (mediaItem == null)
				{
					// The same message is added twice: once keyed to the item's name field, such
					// as "Items[2].Name", and once as a model-level error.
					errors.Add(new ValidationResult($"Media item with id {organizeItemViewModel.Id} has been removed from the system.", new[] { $"Items[{i}].Name" }));
					errors.Add(new ValidationResult($"Media item with id {organizeItemViewModel.Id} has been removed from the system."));
					continue;
				}
				organizeItemViewModel.CopyNonEditableValues(mediaItem);
				var validateErrors = organizeItemViewModel.Validate(validationContext, $"Items[{i}].");
				errors.AddRange(validateErrors);
			}
			return errors;
		}
	}
}
