using System;

namespace QuasaRo.Common.Data
{
	/// <summary>
	///     Versions of the WebAPI Services
	/// </summary>
	public enum ApiVersion
	{
		/// <summary>
		///     Legacy version prior release 5.2.6
		/// </summary>
		V0 = 0,

		/// <summary>
		///     Version 5.2.6 only
		/// </summary>
		V526 = 1,

		V1 = 2,

		V2 = 3
	}
}
