/*
 * Persisted vault with its access entries, metadata definitions and settings stored as JSON.
 * Building from a Vault copies only the scalar fields and serialized settings. ToVault
 * deserializes the settings and adds definitions and access entries only when asked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Serialization;

namespace QuasaRo.Core.Common.DbEntities;

[Serializable]
public class DbVault
{
	private IList<DbVaultMetadataDefinition> _metadataDefinitions;

	public int VaultId { get; set; }

	public string Name { get; set; }

	public string Description { get; set; }

	public ICollection<DbVaultAccess> VaultAccess { get; set; }

	public IList<DbVaultMetadataDefinition> MetadataDefinitions
	{
		get
		{
			// Created as an empty list on first read, so callers never get null from this getter.
			return _metadataDefinitions ?? (_metadataDefinitions = new List<DbVaultMetadataDefinition>());
		}
		set
		{
			_metadataDefinitions = value;
		}
	}

	/// <summary>
	/// The first definition flagged as title, or null; the alt-text lookup below works the same
	/// way.
	/// </summary>
	public DbVaultMetadataDefinition TitleMetadataDefinition => MetadataDefinitions.FirstOrDefault((DbVaultMetadataDefinition m) => m.IsTitle);

	public DbVaultMetadataDefinition AltTextMetadataDefinition => MetadataDefinitions.FirstOrDefault((DbVaultMetadataDefinition m) => m.IsAltText);

	public string Settings { get; set; }

	public DateTime? DeletedDate { get; set; }

	public DbVault()
	{
	}

	public DbVault(Vault vault)
	{
		VaultId = vault.Id;
		Description = vault.Description;
		Name = vault.Name;
		// Metadata definitions and the access list are not carried over by this constructor.
		Settings = JsonConverter.Default.Serialize(vault.Settings);
		DeletedDate = vault.DeletedDate;
	}

	public Vault ToVault(bool populateMetadataDefinitions = false, bool populateAccessList = false)
	{
		Vault vault = new Vault();
		vault.Id = VaultId;
		vault.Name = Name;
		vault.Description = Description;
		vault.Settings = JsonConverter.Default.Deserialize<VaultSettings>(Settings);
		vault.DeletedDate = DeletedDate;
		if (populateMetadataDefinitions)
		{
			// Always safe to enumerate, because the getter supplies an empty list when none were
			// set.
			vault.MetadataDefinitions = MetadataDefinitions.Select((DbVaultMetadataDefinition m) => m.ToVaultMetadataDefnintion()).ToList();
		}
		// A null VaultAccess collection leaves the Vault's AccessList unset even when the flag is
		// true.
		if (populateAccessList && VaultAccess != null)
		{
			vault.AccessList = VaultAccess.Select((DbVaultAccess va) => va.ToVaultAccess()).ToList();
		}
		return vault;
	}
}
