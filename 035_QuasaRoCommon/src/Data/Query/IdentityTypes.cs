using System;

namespace QuasaRo.Common.Data.Query
{
	/// <summary>
	/// Which identity type should you search for
	/// </summary>
	[Serializable]
	[Flags]
	[Obsolete("IdentityTypes is no longer used.")]
	public enum IdentityTypes
	{
		User = 1,
		Group = 2,
		/// <summary>
		/// Any is User | Group (1 | 2 = 3), so a flag test for either one matches.
		/// </summary>
		Any = 3
	}
}
