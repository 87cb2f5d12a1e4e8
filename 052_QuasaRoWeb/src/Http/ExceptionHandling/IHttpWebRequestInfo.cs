/*
 * Read-only view of a request's URI, method, referrer, user agent, client address and query pairs,
 * which the exception logger passes to ErrorUtil.
 */
using System;
using System.Collections.Generic;

namespace QuasaRo.Web.Http.ExceptionHandling
{
    internal interface IHttpWebRequestInfo
    {
        Uri Uri { get; }

        string Method { get; }

        Uri Referrer { get; }

        string Agent { get; }

        string UserHostAddress { get; }

        IEnumerable<KeyValuePair<string, string>> QueryParameters { get; }
    }
}
