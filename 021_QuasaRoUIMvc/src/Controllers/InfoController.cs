/*
 * Web API endpoint that accepts cross-origin calls from any origin, with any header and any
 * method. GetItem answers the id "version" with the assembly version read once per app domain, and
 * any other id with 404.
 */
using System;
using System.Web.Http;
using System.Web.Http.Cors;

namespace QuasaRo.UI.Mvc.Controllers
{
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class InfoController : ApiController
    {
        private static readonly string VersionNumber = typeof(InfoController)
            .Assembly
            .GetName()
            .Version
            .ToString();

        public IHttpActionResult GetItem(string id)
        {
            switch (id)
            {
                case "version":
                    return Ok(new { Version = VersionNumber });
            }

            return NotFound();
        }
    }
}
