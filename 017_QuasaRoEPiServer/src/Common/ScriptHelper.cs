/*
 * Specializes ScriptHelperBase for EPiServer. It supplies the client-resource path of the module's
 * Common folder and resolves translation keys through the current LocalizationService. The
 * parameterless constructor wires in the shared wrapper instances for virtual paths, settings and
 * HTTP context, and the other constructor takes them from the caller.
 */
using System.Text;
using EPiServer.Framework.Localization;
using EPiServer.Shell;
using QuasaRo.Common.Web;
using QuasaRo.EPiServer.Common.Helpers;

namespace QuasaRo.EPiServer.Common
{
    public class ScriptHelper : ScriptHelperBase
    {
        private string _epiServerCommonPath;
        public override string EPiServerCommonPath
        {
            get
            {
                // The path is computed on first read and cached per instance. An empty result
                // counts as not cached and is computed again on the next read.
                if (string.IsNullOrEmpty(_epiServerCommonPath))
                {
                    _epiServerCommonPath = Paths.ToClientResource(GetType().Assembly, "ClientResources/Common");
                }
                return _epiServerCommonPath;
            }
        }

        public ScriptHelper()
            :this(VirtualPathHandlerWrapper.Instance,EPiServerSettingsWrapper.Instance,HttpContextBaseFactory.Instance)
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
