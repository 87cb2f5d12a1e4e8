/*
 * Holds a log-stream page's settings and persists them, through the CookieStorage attribute, as a
 * cookie named LSM scoped to /Utility/LogStream. The settings are an enabled flag, a LogLevel, a
 * logger id and text filters for date, level, exception, message, logger and thread. The
 * JsonProperty names are the short keys written into the cookie; IsDirty and ThresholdLevel are
 * excluded from serialization. Each persisted setter marks IsDirty only when the value actually
 * changes, so a caller can tell whether the stored cookie needs rewriting.
 */
using QuasaRo.Common.Web;
using Valnomex.CookieStorage;
using Microsoft.Extensions.Logging;
using Microsoft.Owin;
using Newtonsoft.Json;

namespace QuasaRo.UI.Mvc.Areas.Utility.Models
{
    [CookieStorage("LSM", Path = "/Utility/LogStream")]
    public class LogStreamModel : ICookieStorageItem
    {
        /// <summary>
        /// Copies every persisted setting from current through the setters, so IsDirty becomes true
        /// whenever a copied value differs from the default. ThresholdLevel and IsDirty are not
        /// copied, and a null current gives the same state as the parameterless constructor.
        /// </summary>
        public LogStreamModel(LogStreamModel? current) {
            if (current is not null) {
                DateFilter = current.DateFilter;
                LogLevel = current.LogLevel;
                Enabled = current.Enabled;
                LoggerId = current.LoggerId;
                LevelFilter = current.LevelFilter;
                ExceptionFilter = current.ExceptionFilter;
                MessageFilter = current.MessageFilter;
                LoggerFilter = current.LoggerFilter;
                ThreadFilter = current.ThreadFilter;
            }
        }
        public LogStreamModel() { }
        private string _dateFilter;
        private LogLevel _logLevel;
        private bool _enabled;
        private string _loggerId;
        private string _levelFilter;
        private string _exceptionFilter;
        private string _messageFilter;
        private string _loggerFilter;
        private string _threadFilter;

        [JsonProperty("l")]
        public LogLevel LogLevel
        {
            get { return _logLevel; }
            // Static Equals compares boxed values by content, so assigning the same level again
            // leaves IsDirty unchanged. The string setters below behave the same way and treat
            // null and null as equal.
            set { if (!Equals(_logLevel, value)) { _logLevel = value; IsDirty = true; } }
        }

        [JsonProperty("e")]
        public bool Enabled
        {
            get { return _enabled; }
            set { if (!Equals(_enabled, value)) { IsDirty = true; _enabled = value; } }
        }

        [JsonProperty("i")]
        public string LoggerId
        {
            get { return _loggerId; }
            set
            {
                if (!Equals(_loggerId, value))
                {
                    IsDirty = true;
                    _loggerId = value;
                }
            }
        }

        [JsonProperty("fd")]
        public string DateFilter
        {
            get { return _dateFilter; }
            set { if (!Equals(_dateFilter, value)) { _dateFilter = value; IsDirty = true; } }
        }
        [JsonProperty("fl")]
        public string LevelFilter
        {
            get { return _levelFilter; }
            set { if (!Equals(_levelFilter, value)) { IsDirty = true; _levelFilter = value; } }
        }

        [JsonProperty("fe")]
        public string ExceptionFilter
        {
            get { return _exceptionFilter; }
            set { if (!Equals(_exceptionFilter, value)) { IsDirty = true; _exceptionFilter = value; } }
        }

        [JsonProperty("fm")]
        public string MessageFilter
        {
            get { return _messageFilter; }
            set { if (!Equals(_messageFilter, value)) { _messageFilter = value; IsDirty = true; } }
        }

        [JsonProperty("fo")]
        public string LoggerFilter
        {
            get { return _loggerFilter; }
            set { if (!Equals(_loggerFilter, value)) { _loggerFilter = value; IsDirty = true; } }
        }

        /// <summary>
        /// This class only ever sets this flag to true; nothing here resets it.
        /// </summary>
        [JsonIgnore]
        public bool IsDirty { get; set; }

        [JsonProperty("ft")]
        public string ThreadFilter
        {
            get { return _threadFilter; }
            set { if (!Equals(_threadFilter, value)) { _threadFilter = value; IsDirty = true; } }
        }

        /// <summary>
        /// Excluded from the cookie, so it does not survive between requests unless set again.
        /// </summary>
        [JsonIgnore]
        public LogLevel ThresholdLevel { get; set; }

        public void UpdateFromQueryStringParameters(IReadableStringCollection query)
        {
        }
    }
}
