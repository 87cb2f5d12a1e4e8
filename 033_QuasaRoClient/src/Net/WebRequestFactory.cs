/*
 * Creates HTTP requests wrapped as IHttpWebRequest. Default is a shared instance, since the
 * factory holds no state.
 */
using System;
using System.Net;

namespace QuasaRo.Client.Net
{
  public class WebRequestFactory : IHttpWebRequestFactory
  {
    public static readonly WebRequestFactory Default = new WebRequestFactory();

    public IHttpWebRequest Create(Uri url)
    {
      var httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
      return new HttpWebRequestWrapper(httpWebRequest);
    }

    public IHttpWebRequest Create(string url)
    {
      // Only absolute URLs are accepted; a relative string makes the Uri constructor throw
      // UriFormatException.
      return Create(new Uri(url, UriKind.Absolute));
    }
  }
}
