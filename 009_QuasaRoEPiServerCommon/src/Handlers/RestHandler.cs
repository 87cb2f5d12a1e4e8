using QuasaRo.Client.Web.Rest;

namespace QuasaRo.EPiServer.Common.Handlers
{
	/// <summary>
	/// Rest handler for all versions of QuasaRo client.
	/// </summary>
	public class RestHandler : CoreRestProxyHandler
	{
		/// <summary>
		/// Default name of the handler path folder.
		/// </summary>
		public const string PathFolderName = "quasarows";

		/// <summary>
		/// ctor;
		/// </summary>
		public RestHandler()
			: this(PathFolderName)
		{
		}

		/// <summary>
		/// ctor
		/// </summary>
		/// <param name="path">path to handler, should start with /</param>
		public RestHandler(string path) : base(QuasaRo.Client.Configuration.ClientConfigurationSection.Instance.ToOptions(), QuasaRo.Client.ClientFactory.Instance, path)
		{
			
		}
	}
}
