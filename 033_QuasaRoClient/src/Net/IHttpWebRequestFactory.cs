/*
 * Abstractions over HTTP requests and responses. A factory creates an IHttpWebRequest for a URL,
 * and that request's properties mirror common request headers. Its GetResponse returns an
 * IHttpWebResponse carrying the status, headers and body stream.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;

namespace QuasaRo.Client.Net
{
    public interface IHttpWebRequestFactory
    {
        IHttpWebRequest Create(Uri url);
    }

    public interface IHttpWebRequest
    {
        bool AllowAutoRedirect { get; set; }

        string Method { get; set; }

        long ContentLength { get; set; }

        /// <summary>
        /// Request headers are a plain NameValueCollection, while response headers use
        /// WebHeaderCollection.
        /// </summary>
        NameValueCollection Headers { get; }

        Uri RequestUri { get; }

        string Accept { get; set; }

        string Expect { get; set; }

        DateTime IfModifiedSince { get; set; }

        string Referer { get; set; }

        string UserAgent { get; set; }

        string ContentType { get; set; }

        string Host { get; set; }

        string Connection { get; set; }

        string TransferEncoding { get; set; }

        DateTime Date { get; set; }

        Stream GetRequestStream();

        IHttpWebResponse GetResponse();
    }

    public interface IHttpWebResponse
    {
        string ContentType { get; }

        HttpStatusCode StatusCode { get; }

        string StatusDescription { get; }

        WebHeaderCollection Headers { get; }

        Stream GetResponseStream();

        void Close();
    }
}
