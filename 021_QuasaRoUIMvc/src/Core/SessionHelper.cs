/*
 * Per-user settings kept in ASP.NET session state under fixed keys: site identifier, media URL
 * base, format id and insert-multiple flag. Current hands out a helper that wraps the current
 * request's session, unless one has been assigned explicitly. RefreshCurrentSessionHelper copies
 * any of these keys found in the query string into the session, so later requests can read them
 * without the parameters. EnsurePublishingSource asks the SDK media service to make sure a named
 * publishing source exists when the query string names one.
 */
using System;
using System.Web;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Client;

namespace QuasaRo.UI.Mvc.Core
{
    public class SessionHelper
    {
        /// <summary>
        /// These names are both the session keys and the query-string parameter names read by
        /// RefreshCurrentSessionHelper. FormatId is stored under the key "FormatId".
        /// </summary>
        private const string SiteIdentifierName = "SiteIdentifier";
        private const string ThumbnailFormatIdName = "FormatId";
        private const string InsertMultipleName = "InsertMultiple";
        private const string EnsurePublishingSourceName = "EnsurePublishingSource";
        private const string MediaUrlBaseName = "MediaUrlBase";

        private readonly HttpSessionStateBase _session;
        /// <summary>
        /// Set only through the Current setter. The field is volatile so the unlocked first read
        /// sees a value assigned on another thread.
        /// </summary>
        private static volatile SessionHelper _current;

        private static readonly object CurrentLock = new object();

        public static SessionHelper Current
        {
            get
            {
                // Double-checked locking. When nothing has been assigned and an HTTP context
                // exists, each read returns a new helper over that request's session and does not
                // store it. With neither, the result is null.
                if (_current == null)
                {
                    lock (CurrentLock)
                    {
                        if (_current == null)
                        {
                            if (HttpContext.Current != null)
                            {
                                return new SessionHelper(HttpContext.Current.Session);
                            }
                        }
                    }
                }
                return _current;
            }
            set
            {
                lock (CurrentLock)
                {
                    _current = value;
                }
            }
        }

        public string SiteIdentifier
        {
            get { return _session[SiteIdentifierName] as string; }
            set { _session[SiteIdentifierName] = value; }
        }

        public string MediaUrlBase
        {
            get { return _session[MediaUrlBaseName] as string; }
            set { _session[MediaUrlBaseName] = value; }
        }

        /// <summary>
        /// The "as int?" cast yields null when the key is missing or holds something other than an
        /// int.
        /// </summary>
        public int? FormatId
        {
            get
            {
                return _session[ThumbnailFormatIdName] as int?;
            }
            set
            {
                _session[ThumbnailFormatIdName] = value;
            }
        }

        public bool? InsertMultiple
        {
            get
            {
                return _session[InsertMultipleName] as bool?;
            }
            set
            {
                _session[InsertMultipleName] = value;
            }
        }

        /// <summary>
        /// Wraps the raw session so both constructors store the same abstract type.
        /// </summary>
        public SessionHelper(System.Web.SessionState.HttpSessionState session) 
            : this(new HttpSessionStateWrapper(session))
        {
        }

        public SessionHelper(HttpSessionStateBase session)
        {
            this._session = session;
        }

        /// <summary>
        /// A null request throws before anything else. Without an HTTP context or a session the
        /// method does nothing. A parameter that is absent leaves the stored value unchanged.
        /// </summary>
        public static void RefreshCurrentSessionHelper(HttpRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            if (HttpContext.Current == null || HttpContext.Current.Session == null)
            {
                return;
            }
            if (request.QueryString[MediaUrlBaseName] != null)
            {
                Current.MediaUrlBase = request.QueryString[MediaUrlBaseName];
            }
            if (request.QueryString[SiteIdentifierName] != null)
            {
                Current.SiteIdentifier = request.QueryString[SiteIdentifierName];
            }
            // A parameter that is present but not a number clears the value. For example
            // "FormatId=12" stores 12, while "FormatId=abc" stores null.
            if (request.QueryString[ThumbnailFormatIdName] != null)
            {
                int thumbnailFormatId = 0;
                if (int.TryParse(request.QueryString[ThumbnailFormatIdName], out thumbnailFormatId))
                {
                    Current.FormatId = thumbnailFormatId;
                }
                else
                {
                    Current.FormatId = null;
                }
            }
            if (request.QueryString[InsertMultipleName] != null)
            {
                bool insertMultiple;
                // bool.TryParse ignores case, so "true" and "True" both store true, while "yes"
                // stores null.
                if (bool.TryParse(request.QueryString[InsertMultipleName], out insertMultiple))
                {
                    Current.InsertMultiple = insertMultiple;
                }
                else
                {
                    Current.InsertMultiple = null;
                }
            }
        }

        /// <summary>
        /// Nothing happens when the parameter is missing or empty. Otherwise the SDK client is
        /// used, not the current user's client.
        /// </summary>
        internal static void EnsurePublishingSource(HttpRequestBase request)
        {
            if (request.QueryString[EnsurePublishingSourceName] != null)
            {
                var publishingSourceName = request.QueryString[EnsurePublishingSourceName];
                if (!string.IsNullOrEmpty(publishingSourceName))
                {
                    var client = ClientFactory.GetSdkClient();
                    var svc = client.CreateChannel<IMediaService>();
                    svc.EnsurePublishingSource(publishingSourceName);
                }
            }
        }
    }
}
