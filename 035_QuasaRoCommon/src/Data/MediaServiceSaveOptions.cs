using System;

namespace QuasaRo.Common.Data
{
	/// <summary>
	///     Specifies what to update on a mediaitem when doing save operations
	/// </summary>
	[Flags]
    public enum MediaServiceSaveOptions
	{
		/// <summary>
		///     Default save operation, don't do anything special
		/// </summary>
		Default = 0x0,

		/// <summary>
		///     Flag saying that metadata should be saved too
		/// </summary>
		Metadata = 0x1,

		/// <summary>
		///     Update category relations too
		/// </summary>
		Categories = 0x2,

		/// <summary>
		///     Set the mediaitem state to IsDataOrganized
		/// </summary>
		MarkAsOrganized = 0x4,

		/// <summary>
		///		Saves the vault data for the asset
		/// </summary>
		Vault = 0x8,

		/// <summary>
		///		Saves the <see cref="IConsentAgreement"/> data for the asset
		/// </summary>
		Agreements = 0x10,

		/// <summary>
		///		The asset must be a root (not a duplicate)
		/// </summary>
		MustBeRoot = 0x20,

		/// <summary>
		///		Flags of the older service the import tools name; the current service reads
		///		none of them
		/// </summary>
		StoreMedia = 0x40,
		UpdateIndex = 0x80,
		IgnoreErrors = 0x100,

		/// <summary>
		///		Adds the categories to the asset's existing ones instead of replacing them
		/// </summary>
		KeepExistingCategories = 0x200
	}
}
