using System;
using System.Threading;
using System.Threading.Tasks;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.DataAccess;
using Microsoft.Owin;
using Owin;

namespace QuasaRo.UI.Mvc.Middleware
{
    public static class InstanceSettingsMiddlewareExtensions
    {
        /// <summary>
        /// Runs each request with the instance's culture (InstanceSettings.CultureName) as the
        /// culture that parses and formats values.
        /// </summary>
        public static void UseInstanceSettings(this IAppBuilder app)
        {
            app.Use(typeof(InstanceSettingsMiddleware));
        }
    }

    public class InstanceSettingsMiddleware : OwinMiddleware
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(InstanceSettingsMiddleware));

        public InstanceSettingsMiddleware(OwinMiddleware next) : base(next)
        {
        }

        public override async Task Invoke(IOwinContext context)
        {
            try
            {
                var settings = IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>().InstanceSettings;
                if (!string.IsNullOrWhiteSpace(settings?.CultureName))
                {
                    Thread.CurrentThread.CurrentCulture = settings.GetCultureInfo();
                }
            }
            catch (Exception ex)
            {
                // Before setup has made the database there are no instance settings to read.
                Log.Debug("Instance settings could not be read", ex);
            }

            await Next.Invoke(context);
        }
    }
}
