/*
 * Admin page that streams application log events to the browser. The page's settings, including a
 * logger id, persist in a cookie. GetLogEvents drains the in-memory log that MemoryLogFactory
 * returns for that id and sends it as JSON. The GET fills the form from the cookie, and the POST
 * either saves the form or deletes the cookie and removes the memory log. AddLogEntry writes a
 * test message at a chosen level.
 */
using System;
using System.Globalization;
using System.Web.Mvc;
using QuasaRo.UI.Mvc.Areas.Utility.Models;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Extensions.DependencyInjection;
using QuasaRo.Common.Lib;
using Valnomex.CookieStorage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
    [RouteArea("utility")]
    public class LogStreamController : UtilityController
    {
        public ActionResult Index()
        {
            // Parses the Logging:LogLevel:Default setting by enum name or number. A missing or
            // unparsable value falls back to Warning.
            if (!Enum.TryParse(QuasaRoHostUtil.Services.GetRequiredService<IConfiguration>()["Logging:LogLevel:Default"],
                out LogLevel level))
            {
                level = LogLevel.Warning;
            }

            // ThresholdLevel is set after the constructor has taken the cookie, so the configured
            // level is the one shown.
            var model = new LogStreamModel(CookieStorage<LogStreamModel>.Current)
            {
                ThresholdLevel = level
            };

            if (string.IsNullOrWhiteSpace(model.LoggerId))
            {
                // A fresh id is made when the cookie has none, giving the browser its own memory
                // log name.
                model.LoggerId = Guid.NewGuid().ToString();
            }
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Index(LogStreamModel model)
        {
            if (!string.IsNullOrWhiteSpace(Request["disable"]))
            {
                // The cookie is read before it is flagged as deleted, because its LoggerId names
                // the memory log to drop.
                var current = CookieStorage<LogStreamModel>.Current;
                CookieStorage<LogStreamModel>.Deleted = true;
                MemoryLogFactory.RemoveMemoryLog(current.LoggerId);
            }
            else
            {
                CookieStorage<LogStreamModel>.Current = model;
            }
            return RedirectToAction("Index");
        }

        public ActionResult GetLogEvents(LogStreamModel model)
        {
            var logger = MemoryLogFactory.GetMemoryLog(model.LoggerId);
            var logEvent = new LogEventModel();
            // Reads until Read returns null, so one request drains every queued event.
            while (true)
            {
                var evt = logger.Read();
                if (evt == null)
                {
                    break;
                }
                var logEntry = new LogEntry
                {
                    Date = evt.Date.ToString(CultureInfo.CurrentUICulture),
                    Level = evt.LogLevel.ToString(),
                    Logger = evt.Category,
                    ThreadId = evt.ThreadId,
                    Message = evt.Message,
                    Exception = evt.Exception == null ? null : BaseException.ExceptionToString(evt.Exception)
                };

                logEvent.LogEvents.Add(logEntry);
            }

            // DenyGet means only POST requests receive this JSON.
            return Json(logEvent, JsonRequestBehavior.DenyGet);
        }

        [Route("log/{level}")]
        public ActionResult AddLogEntry(LogLevel level)
        {
            var text = $"Logging message on level {level}";
            // Writes a fixed test message at the level taken from the route, with no exception.
            Log.Log(level, (Exception)null, text);
            return Json(new { text }, JsonRequestBehavior.AllowGet);
        }
    }
}
