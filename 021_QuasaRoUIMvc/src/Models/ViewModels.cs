/*
 * View models for the editor, the index page and the library. The library model carries the search
 * request, result items and filter sources. It also holds a lazily built set of sort orders whose
 * first entry is the default.
 */
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Principal;

namespace QuasaRo.UI.Mvc.Models
{
	[Serializable]
	public class EditorModel
	{
		public MediaItem MediaItem { get; set; }

		/// <summary>
		/// Wraps one media item for the editor view.
		/// </summary>
		public EditorModel(MediaItem mediaItem)
		{
			MediaItem = mediaItem;
		}
	}

	[Serializable]
	public class IndexModel
	{
		public string Username { get; set; }
		public bool IsAuthenticated { get; set; }
		public string AuthenticationType { get; set; }

		public IList<Vault> Vaults { get; set; }

		public List<string> Roles { get; set; } 

		public string Email { get; set; }

		public IndexModel()
		{
		}

		/// <summary>
		/// Only the user name, authenticated flag and authentication type come from the principal.
		/// Vaults, Roles and Email stay unset.
		/// </summary>
		public IndexModel(IPrincipal user)
		{ 
			Username = user.Identity.Name;
			IsAuthenticated = user.Identity.IsAuthenticated;
			AuthenticationType = user.Identity.AuthenticationType;
		}
	}

	/// <summary>
	/// Filters and paging sent with a library search; array filters hold the selected ids or group
	/// names.
	/// </summary>
	[Serializable]
	public class SearchRequestData
	{
		[Description("Search")]
		public string SearchQuery { get; set; }

		public int? MediaItemId { get; set; }

		public int[] SelectedVaultIds { get; set; }
		public LibraryModel.SortOrder SelectedSortOrder { get; set; }

		public int[] SelectedCategoryIds { get; set; }
		public int[] SelectedCollectionIds { get; set; }

		public int[] SelectedAgreementIds { get; set; }
		public int[] SelectedConsentUserIds { get; set; }
		/// <summary>
		/// Null means no consent-status filter is applied.
		/// </summary>
		public ConsentUserAgreementStatusFilterFlag? FilterConsentStatus { get; set; }
		/// <summary>
		/// Null means items are not filtered by published state.
		/// </summary>
		public bool? FilterIsPublished { get; set; }

		public string[] SelectedMediaTypeGroups { get; set; }
		public string[] SelectedMediaSizeGroups { get; set; }
		public string[] SelectedMediaOrientations { get; set; }
		public string[] SelectedMediaMetadata { get; set; }

		public bool ExactMatch { get; set; }

		/// <summary>
		/// Page number and count of pages requested for this search.
		/// </summary>
		public int PageNo { get; set; }
		public int RequestedPages { get; set; }
	}

	[Serializable]
	public class LibraryModel : IVaultListModel, ICollectionListModel
	{
		public SearchRequestData SearchRequestData { get; set; }
		private SortOrder _defaultSortOrder;
		/// <summary>
		/// Created once per instance: "last uploaded", sorted by date added, newest first.
		/// </summary>
		public SortOrder DefaultSortOrder => _defaultSortOrder ?? (_defaultSortOrder = new SortOrder
		                                     {
												 Name = global::Resources.Library.SortOrderLastUploaded,
												 Order = UiMediaItemSortOrders.DateAdded,
												 Direction = UiMediaItemSortDirections.Descending
											 });

		private List<SortOrder> _availableSortOrders;
		/// <summary>
		/// Holds six entries, and the first is the same DefaultSortOrder instance. Only it and
		/// A-to-Z are not marked Hidden. The others are the opposite-direction variants and the two
		/// search-score orders.
		/// </summary>
		public List<SortOrder> AvailableSortOrders => _availableSortOrders ??
													  (_availableSortOrders = new List<SortOrder>
													                          {
																				  DefaultSortOrder,
																				  new SortOrder
													                              {
																				      Name = global::Resources.Library.SortOrderLastUploadedAscending,
																				      Order = UiMediaItemSortOrders.DateAdded,
																				      Direction = UiMediaItemSortDirections.Ascending,
													                                  Hidden = true
																				  },
																				  new SortOrder
													                              {
																				      Name = global::Resources.Library.SortOrderAtoZ,
																				      Order = UiMediaItemSortOrders.Name,
																				      Direction = UiMediaItemSortDirections.Ascending
																				  },
																				  new SortOrder
													                              {
																				      Name = global::Resources.Library.SortOrderZtoA,
																				      Order = UiMediaItemSortOrders.Name,
																				      Direction = UiMediaItemSortDirections.Descending,
													                                  Hidden = true
																				  },
																				  new SortOrder
													                              {
																				      Name = global::Resources.Library.SortOrderSearchScore,
																				      Order = UiMediaItemSortOrders.SearchScore,
																					  Direction = UiMediaItemSortDirections.Descending,
													                                  Hidden = true
																				  },
																				  new SortOrder
													                              {
																				      Name = global::Resources.Library.SortOrderSearchScoreAscending,
																				      Order = UiMediaItemSortOrders.SearchScore,
																					  Direction = UiMediaItemSortDirections.Ascending,
													                                  Hidden = true
																				  }
																			  });

		public List<Vault> Vaults { get; set; }
		/// <summary>
		/// Shared static entry with Id 0 and the name "All Vaults".
		/// </summary>
		public static readonly Vault AllVaults = new Vault { Id = 0, Name = "All Vaults" };

		public IList<Category> Categories { get; set; }


		public IList<LibraryMediaItem> LibraryMediaItems { get; set; }

		public ToolbarModel ToolbarModel { get; set; }
		public LightboxModel LightboxModel { get; set; }

		public bool HasUploadRights { get; set; }

		public List<Collection> Collections { get; set; }

		/// <summary>
		/// Total number of matching items, which can be larger than LibraryMediaItems.
		/// </summary>
		public int TotalCount { get; set; }

		public bool UsingSearchEngine { get; set; }

		/// <summary>
		/// One selectable ordering: a display name, the field to sort by, its direction, and a
		/// Hidden flag.
		/// </summary>
		public class SortOrder
		{
			public string Name { get; set; }
			public UiMediaItemSortOrders Order { get; set; }
			public UiMediaItemSortDirections Direction { get; set; }
			public bool Hidden { get; set; }
		}

		public enum UiMediaItemSortOrders
		{
			/// <summary>
			/// Default is the zero value, so an unset sort order reads as Default.
			/// </summary>
			Default,
			Name,
			DateAdded,
			SearchScore
		}

		public enum UiMediaItemSortDirections
		{
			Default,
			Ascending,
			Descending
		}

		/// <summary>
		/// Facet values for content types returned with the search results.
		/// </summary>
		public SearchFacetValue[] ContentTypeFacet { get; set; }

	}
}
