using System;
using Microsoft.Owin;
using Owin;

[assembly: OwinStartup(typeof(QuasaRo.UI.Mvc.Startup))]

namespace QuasaRo.UI.Mvc
{
    /// <summary>
    /// OWIN start (run by the Host.SystemWeb module): the whole pipeline is Application.Start. A failed start (an
    /// empty or old database) is recorded as an initialization error, so the setup pages still answer.
    /// </summary>
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            ApplicationBootstrapper.Instance.Start();
            try
            {
                Application.Start(app);
            }
            catch (Exception exception)
            {
                ApplicationBootstrapper.Instance.FailInitialization("Application start (OWIN) failed", exception);
            }
        }
    }
}
