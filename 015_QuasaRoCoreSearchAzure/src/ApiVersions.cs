namespace QuasaRo.Core.Search.Azure
{
	using QuasaRo.Common.Data;

	/// <summary>
	/// Web API versions by release date.
	/// </summary>
	public static class ApiVersions
	{
		/// <summary>
		/// The first dated version after 5.2.6 (consent user agreements are returned from it on).
		/// </summary>
		public const ApiVersion V18_04_25 = ApiVersion.V1;
	}
}
