/*
 * Answers health probes, told apart by user agent, with a bare HTTP status. A probe whose agent
 * starts with one of two prefixes runs the health checks and then the warm-up gate; any other
 * agent gets 404. The checks cover finished startup, SQL Server reachability and, when it is in
 * use, Redis reachability. The first passing probe starts one shared background warm-up task and
 * fails on purpose. Later probes keep failing with 500 until that task has completed, so the
 * instance reports healthy only after warm-up.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Caching;
using System.Web.Mvc;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Platform;

namespace QuasaRo.UI.Mvc.Controllers
{
    public class HealthController : ControllerBase
    {
        [AllowAnonymous]
        [HttpGet]
        public HttpStatusCodeResult Index()
        {
            try
            {
                // Both prefixes run the same checks; because of the null-conditional comparison, a
                // missing user agent falls through to 404.
                if (Request.UserAgent?.StartsWith(userAgentReadyForRequest) == true)
                    EvaluateHealth();
                else if (Request.UserAgent?.StartsWith(userAgentHealthCheck) == true)
                    EvaluateHealth();
                else
                {
                    Log.Debug($"Health check call with unsupported user agent: '{Request.UserAgent}'");
                    return new HttpStatusCodeResult(HttpStatusCode.NotFound);
                }

                WarmUpInstance();
            }
            catch (Exception exception)
            {
                // Every failure, including the deliberate warm-up exceptions, becomes a 500 with
                // its message logged at debug level.
                Log.Debug($"FAILURE : '{exception.Message}', '{Request.UserAgent}'", exception);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError);
            }
            Log.Debug($"SUCCESS : '{Request.UserAgent}'");
            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }

        private void EvaluateHealth()
        {
            // Startup counts as finished once ApplicationStartupCompleted holds a non-null value.
            if (Application.ApplicationStartupCompleted == null)
                throw new Exception("ApplicationStartup NOT completed!");

            //Check SQL-Server connectivity
            using (var db = IVContext.CreateContext())
            {
                // Opening and closing the connection shows the database is reachable without
                // running a query; a failure throws and turns the probe into a 500.
                db.Database.Connection.Open();
                db.Database.Connection.Close();
            }

            //Check Redis connection
            var cache = IVObjectFactory.GetInstance<IObjectCache>();
            // The connection test runs only when the configured cache is the Redis implementation;
            // other caches are not tested.
            if (cache is RedisObjectCache)
                (cache as RedisObjectCache).TestConnection(null);
        }

        private static string userAgentReadyForRequest = "ReadyForRequest/";
        private static string userAgentHealthCheck = "HealthCheck/";

        /// <summary>
        /// Guards creation of the shared warm-up task so that concurrent probes start it only once.
        /// </summary>
        private static readonly object Lock = new object();

        /// <summary>
        /// Static, so all requests in the application domain share one warm-up task; it is set once
        /// and never reset.
        /// </summary>
        private static Task _warmupTask = null;

        private void WarmUpInstance()
        {
            // Double-checked lock: the outer null test avoids locking once the task exists, and
            // the inner test stops a probe that waited on the lock from starting a second task.
            if (_warmupTask == null)
                lock (Lock)
                    if (_warmupTask == null)
                    {
                        _warmupTask = Task.Run(() => DoWarmUp());
                        // Thrown deliberately so the probe that started warm-up returns 500
                        // instead of reporting the instance ready.
                        throw new Exception("WarmUp Started!");
                    }

            if (!IsInstanceIsWarm())
                throw new Exception("...is still warming up...");
        }

        private static void DoWarmUp()
        {
            // Runs on a thread-pool thread through Task.Run, after the probe that started it has
            // already returned.
            var log = LogManager.GetLogger(typeof(HealthController));

            try
            {
                log.Debug("WARMUP IVContext STARTED...");
                // Touches the media items table, the application instance cache properties and the
                // media format lists so that their first access happens here rather than on a user
                // request.
                using (var db = IVContext.CreateContext())
                {
                    log.Debug($"WARMUP {db.MediaItems.Count()} media items.");
                    db.MediaItems.Count();
                }

                log.Debug("WARMUP IApplicationInstanceCache STARTED...");
                var aic = IVObjectFactory.GetInstance<IApplicationInstanceCache>();
                var mas = aic.ActiveMediaAnalysers;
                var mcs = aic.ActiveMediaConverters;
                var msts = aic.ActiveMediaStorages;
                var rh = aic.GlobalRoleHelper;
                var of = aic.OriginalFormat;
                var ps = aic.PublishingSources;
                var tgs = aic.TypeRegistrations;
                var vs = aic.Vaults;
                log.Debug("WARMUP IApplicationInstanceCache READY!");

                log.Debug("WARMUP IMediaFormatRepository STARTED...");
                var mfr = IVObjectFactory.GetInstance<IMediaFormatRepository>();
                var af = mfr.GetAll().Count;
                var auf = mfr.GetAllUserMediaFormats().Count;
                var ifo = mfr.GetIndexableFormats().Count;
                log.Debug("WARMUP IMediaFormatRepository READY!");
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so the task still completes and later
                // probes treat the instance as warm even if warm-up failed.
                log.Debug($"WARMUP Exception was thrown, '{e.Message}'");
            }

            log.Debug("WARMUP IMediaItemRepository READY!");
        }

        /// <summary>
        /// Returns false before warm-up has started, then true once the task has finished in any
        /// state.
        /// </summary>
        private bool IsInstanceIsWarm()
        {
            if (_warmupTask == null)
                return false;

            return _warmupTask.IsCompleted;
        }
    }
}
