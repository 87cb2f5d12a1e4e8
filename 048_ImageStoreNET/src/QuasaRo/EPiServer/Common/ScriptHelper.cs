/*
 * Adapts the shared script helper to EPiServer. Translations go through the EPiServer
 * LanguageManager, and the common path is a fixed plugin folder. The parameterless constructor
 * wires the base class to the singleton path, settings and HttpContext wrappers.
 */
using System.Web.UI;
using QuasaRo.EPiServer.Common.Helpers;
using QuasaRo.Common.Lib.Web;

namespace QuasaRo.EPiServer.Common
{
	public class ScriptHelper : ScriptHelperBase
	{
		private string _epiServerCommonPath;

        public ScriptHelper() : this(VirtualPathHandlerWrapper.Instance, EPiServerSettingsWrapper.Instance, HttpContextBaseFactory.Instance)
        {
        }

        public ScriptHelper(IVirtualPathHandler virtualPathHandler, IEPiServerSettings ePiServerSettings, IHttpContextBaseFactory httpContextBaseFactory)
            : base(virtualPathHandler, ePiServerSettings, httpContextBaseFactory)
		{
		}

        protected override string Translate(string key)
        {
            return global::EPiServer.Core.LanguageManager.Instance.Translate(key);
        }

		public override string EPiServerCommonPath
		{
			get
			{
				// The path is filled in on first read. Because the value is a constant, every
				// later read returns the same string.
				if (string.IsNullOrEmpty(_epiServerCommonPath))
				{
					_epiServerCommonPath = "/QuasaRoEpiServerPlugin";
				}

				return _epiServerCommonPath;
			}
		}
	}
}
