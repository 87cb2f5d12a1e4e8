/*
 * Adapts a Web API HttpRequestMessage to IHttpWebRequestInfo so that error logging can read the
 * URI, method, referrer, user agent, client address and query pairs without depending on the
 * message type. Each getter reads the wrapped message when it is called, and Wrap is the entry
 * point that accepts null.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.ServiceModel.Channels;
using System.Web;

namespace QuasaRo.Web.Http.ExceptionHandling
{
    internal class HttpRequestMessageWrapper : IHttpWebRequestInfo
    {
        private readonly HttpRequestMessage _requestMessage;

        public Uri Uri
        {
            get { return _requestMessage.RequestUri; }
        }

        public string Method
        {
            get { return _requestMessage.Method.ToString(); }
        }

        public Uri Referrer
        {
            get { return _requestMessage.Headers.Referrer; }
        }

        public string Agent
        {
            get { return _requestMessage.Headers.UserAgent.ToString(); }
        }

        public string UserHostAddress
        {
            get
            {
                // Tries three address sources in order: the HttpContextWrapper stored under
                // MS_HttpContext, then the remote endpoint property, then HttpContext.Current. It
                // returns null when none is present, so a log message can still be built.
                if (_requestMessage.Properties.ContainsKey("MS_HttpContext"))
                {
                    return ((HttpContextWrapper)_requestMessage.Properties["MS_HttpContext"]).Request.UserHostAddress;
                }

                if (_requestMessage.Properties.ContainsKey(RemoteEndpointMessageProperty.Name))
                {
                    return ((RemoteEndpointMessageProperty)_requestMessage.Properties[RemoteEndpointMessageProperty.Name]).Address;
                }

                if (HttpContext.Current != null)
                {
                    return HttpContext.Current.Request.UserHostAddress;
                }

                return null;
            }
        }

        public IEnumerable<KeyValuePair<string, string>> QueryParameters
        {
            get { return _requestMessage.GetQueryNameValuePairs(); }
        }

        public HttpRequestMessageWrapper(HttpRequestMessage contextRequest)
        {
            _requestMessage = contextRequest;
        }

        internal static IHttpWebRequestInfo Wrap(HttpRequestMessage contextRequest)
        {
            // A null request yields null rather than a wrapper whose getters would throw on first
            // access.
            if (contextRequest == null)
            {
                return null;
            }


            return new HttpRequestMessageWrapper(contextRequest);
        }
    }
}
