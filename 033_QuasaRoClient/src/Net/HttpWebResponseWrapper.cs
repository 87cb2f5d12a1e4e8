/*
 * Adapts HttpWebResponse to IHttpWebResponse by forwarding each member to the wrapped response.
 */
using System.IO;
using System.Net;

namespace QuasaRo.Client.Net
{
  internal class HttpWebResponseWrapper : IHttpWebResponse
  {
    private readonly HttpWebResponse _httpWebResponse;

    public string ContentType => _httpWebResponse.ContentType;
    public HttpStatusCode StatusCode => _httpWebResponse.StatusCode;
    public string StatusDescription => _httpWebResponse.StatusDescription;
    public WebHeaderCollection Headers => _httpWebResponse.Headers;

    public HttpWebResponseWrapper(HttpWebResponse httpWebResponse)
    {
      _httpWebResponse = httpWebResponse;
    }

    public Stream GetResponseStream()
    {
      return _httpWebResponse.GetResponseStream();
    }

    /// <summary>
    /// The caller owns the response and should call Close, or dispose the stream, to release the
    /// underlying connection.
    /// </summary>
    public void Close()
    {
      _httpWebResponse.Close();
    }
  }
}
