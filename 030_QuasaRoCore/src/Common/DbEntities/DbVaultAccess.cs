/*
 * One claim-based grant of a vault role, stored as claim type, claim value and a role id.
 */
using System;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.DbEntities;

[Serializable]
public class DbVaultAccess
{
	public int VaultId { get; set; }

	public string ClaimType { get; set; }

	public string ClaimValue { get; set; }

	public int VaultRoleId { get; set; }

	public DbVault Vault { get; set; }

	/// <summary>
	/// Role is a view over VaultRoleId through an enum cast, so an integer with no matching
	/// VaultRoles member still round-trips unchanged.
	/// </summary>
	public VaultRoles Role
	{
		get
		{
			return (VaultRoles)VaultRoleId;
		}
		set
		{
			VaultRoleId = (int)value;
		}
	}

	public string DisplayName { get; set; }

	public DbVaultAccess()
	{
	}

	/// <summary>
	/// VaultId is not set here and keeps 0 until assigned.
	/// </summary>
	public DbVaultAccess(VaultAccess access)
	{
		ClaimType = access.ClaimType;
		ClaimValue = access.ClaimValue;
		Role = access.Role;
		DisplayName = access.DisplayName;
	}

	public VaultAccess ToVaultAccess()
	{
		VaultAccess vaultAccess = new VaultAccess();
		vaultAccess.ClaimType = ClaimType;
		vaultAccess.ClaimValue = ClaimValue;
		vaultAccess.Role = Role;
		vaultAccess.DisplayName = DisplayName;
		return vaultAccess;
	}
}
