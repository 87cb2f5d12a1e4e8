/*
 * Adapts HttpWebRequest to IHttpWebRequest by forwarding every member to the wrapped request. No
 * state is kept here, so each setter changes the underlying request immediately. GetResponse wraps
 * the result in HttpWebResponseWrapper so that callers see only the interfaces.
 */
using System.Collections.Specialized;
using System.IO;
using System.Net;

namespace QuasaRo.Client.Net
{
  internal class HttpWebRequestWrapper : IHttpWebRequest
  {
    private readonly HttpWebRequest _request;

    /// <summary>
    /// The request is stored as given. A null request is not checked here and fails on the first
    /// member access.
    /// </summary>
    public HttpWebRequestWrapper(HttpWebRequest request)
    {
      _request = request;
    }

    public bool AllowAutoRedirect
    {
      get => _request.AllowAutoRedirect;
      set => _request.AllowAutoRedirect = value;
    }

    public string Method
    {
      get => _request.Method;
      set => _request.Method = value;
    }

    public long ContentLength
    {
      get => _request.ContentLength;
      set => _request.ContentLength = value;
    }

    /// <summary>
    /// Headers exposes the request's WebHeaderCollection. Restricted headers, such as Host or
    /// Content-Type, must be set through their own properties.
    /// </summary>
    public NameValueCollection Headers => _request.Headers;

    public System.Uri RequestUri => _request.RequestUri;

    public string Accept
    {
      get => _request.Accept;
      set => _request.Accept = value;
    }

    public string Expect
    {
      get => _request.Expect;
      set => _request.Expect = value;
    }

    public System.DateTime IfModifiedSince
    {
      get => _request.IfModifiedSince;
      set => _request.IfModifiedSince = value;
    }

    public string Referer
    {
      get => _request.Referer;
      set => _request.Referer = value;
    }

    public string UserAgent
    {
      get => _request.UserAgent;
      set => _request.UserAgent = value;
    }

    public string ContentType
    {
      get => _request.ContentType;
      set => _request.ContentType = value;
    }

    public string Host
    {
      get => _request.Host;
      set => _request.Host = value;
    }

    public string Connection
    {
      get => _request.Connection;
      set => _request.Connection = value;
    }

    public string TransferEncoding
    {
      get => _request.TransferEncoding;
      set => _request.TransferEncoding = value;
    }

    public System.DateTime Date
    {
      get => _request.Date;
      set => _request.Date = value;
    }

    /// <summary>
    /// Header-related properties must be set before this call, because HttpWebRequest rejects
    /// changes once writing has started.
    /// </summary>
    public Stream GetRequestStream()
    {
      return _request.GetRequestStream();
    }

    public IHttpWebResponse GetResponse()
    {
      // The cast assumes an HTTP response. For error status codes HttpWebRequest.GetResponse
      // throws WebException, so no wrapper is created in that case.
      return new HttpWebResponseWrapper((HttpWebResponse) _request.GetResponse());
    }
  }
}
