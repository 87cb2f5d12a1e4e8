/*
 * Links a metadata definition to a vault with the mandatory, title and alt-text flags. The
 * MetadataDefinition setter keeps MetadataDefinitionId in step with the navigation object.
 */
using System;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.DbEntities;

[Serializable]
public class DbVaultMetadataDefinition
{
	private DbMetadataDefinition _metadataDefinition;

	public int MetadataDefinitionId { get; set; }

	public int VaultId { get; set; }

	public bool IsAltText { get; set; }

	public bool IsTitle { get; set; }

	public bool IsMandatory { get; set; }

	public DbMetadataDefinition MetadataDefinition
	{
		get
		{
			return _metadataDefinition;
		}
		set
		{
			_metadataDefinition = value;
			// Null resets the id to 0.
			MetadataDefinitionId = ((value == null) ? 0 : value.MetadataDefinitionId);
		}
	}

	public DbVaultMetadataDefinition()
	{
	}

	public DbVaultMetadataDefinition(DbMetadataDefinition metadataDefinition)
	{
		// Null throws ArgumentException.
		MetadataDefinition = metadataDefinition ?? throw new ArgumentException("DbMetadataDefinition");
	}

	public DbVaultMetadataDefinition(VaultMetadataDefinition vaultMetadataDefinition)
	{
		if (vaultMetadataDefinition == null)
		{
			throw new ArgumentException("DbMetadataDefinition");
		}
		// Only the definition and IsMandatory are taken over; IsTitle and IsAltText stay false.
		MetadataDefinition = new DbMetadataDefinition(vaultMetadataDefinition.MetadataDefinition);
		IsMandatory = vaultMetadataDefinition.IsMandatory;
	}

	public VaultMetadataDefinition ToVaultMetadataDefnintion()
	{
		VaultMetadataDefinition vaultMetadataDefinition = new VaultMetadataDefinition();
		vaultMetadataDefinition.IsMandatory = IsMandatory;
		// Without a loaded navigation object, a stub carrying only the id is returned. IsTitle and
		// IsAltText are not copied into the result.
		vaultMetadataDefinition.MetadataDefinition = ((MetadataDefinition == null) ? new MetadataDefinition
		{
			Id = MetadataDefinitionId
		} : MetadataDefinition.ToMetadataDefinition());
		return vaultMetadataDefinition;
	}
}
