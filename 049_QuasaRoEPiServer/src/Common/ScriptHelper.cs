/*
 * Adapts the script helper base to EPiServer by resolving the client-resource path of this
 * assembly's ClientResources/Common folder and translating keys through the current localization
 * service.
 */
using QuasaRo.Common.Lib.Web;
using QuasaRo.EPiServer.Common.Helpers;
using EPiServer.Framework.Localization;

namespace QuasaRo.EPiServer.Common
{
	public class ScriptHelper : ScriptHelperBase
	{
		string _epiServerCommonPath;
		public override string EPiServerCommonPath
		{
			get
			{
				// Computed on first read and cached, but an empty result is computed again on the
				// next read.
				if (string.IsNullOrEmpty(_epiServerCommonPath))
				{
					_epiServerCommonPath = global::EPiServer.Shell.Paths.ToClientResource(GetType().Assembly, "ClientResources/Common");
				}
				return _epiServerCommonPath;
			}
		}

		/// <summary>
		/// Uses the shared wrapper instances, while the other constructor accepts substitutes.
		/// </summary>
		public ScriptHelper()
			: this(VirtualPathHandlerWrapper.Instance, EPiServerSettingsWrapper.Instance, HttpContextBaseFactory.Instance)
		{
		}

        public ScriptHelper(IVirtualPathHandler virtualPathHandler, IEPiServerSettings ePiServerSettings, IHttpContextBaseFactory httpContextBaseFactory)
            : base(virtualPathHandler, ePiServerSettings, httpContextBaseFactory)
		{
		}

		protected override string Translate(string key)
		{
			return LocalizationService.Current.GetString(key);
		}
	}
}
