/*
 * Requests an OAuth access token from a server using the client-credentials grant. It POSTs a
 * form-encoded body with HTTP Basic credentials to the "oauth/token" path and returns the raw
 * response body as a string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace QuasaRo.Installation.Common
{
    public static class OAuthTokenUtil
    {
        public static string RequestAccessToken(string coreAddress, string username, string password)
        {
            var uri = new Uri(new Uri(coreAddress), "oauth/token");
            try
            {
                HttpWebRequest webRequest = WebRequest.Create(uri) as HttpWebRequest;
                if(webRequest == null)
                {
                    throw new ApplicationException("Cannot create request for " + uri);
                }

                // HttpWebRequest timeouts are in milliseconds, so this is about ten seconds.
                webRequest.Timeout = 10001;
                webRequest.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
                webRequest.Method = "POST";
                webRequest.Headers.Add(HttpRequestHeader.Authorization, CreateBasicAuthHeaderValue(username, password));

                var reqParam = new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("grant_type", "client_credentials")
                    };

                // For the single pair this produces "grant_type=client_credentials".
                var reqContent = GetFormUrlEncodedContent(reqParam);
                var reqBytes = Encoding.UTF8.GetBytes(reqContent);
                var postStream = webRequest.GetRequestStream();
                try
                {
                    postStream.Write(reqBytes, 0, reqBytes.Length);
                }
                finally
                {
                    if (postStream != null) postStream.Dispose();
                }
                

                // HttpWebRequest throws WebException for error status codes, and the outer catch
                // wraps it; this check covers success codes other than 200.
                var webResponse = (HttpWebResponse)webRequest.GetResponse();
                if(webResponse.StatusCode != HttpStatusCode.OK)
                {
                    throw new ApplicationException("Request access token failed: " + webResponse.StatusCode + "; " + webResponse.StatusDescription);
                }

                try
                {
                    Stream stream = webResponse.GetResponseStream();
                    if (stream == null)
                    {
                        throw new ApplicationException("Cannot get response stream from response");
                    }
                    
                    var streamReader = new StreamReader(stream);
                    try
                    {
                        // The body is returned as-is; callers must parse the token out of it.
                        return streamReader.ReadToEnd();
                    }
                    finally
                    {
                        if(streamReader != null)streamReader.Dispose();
                    }
                }
                finally
                {
                    webResponse.Close();
                }
                
            }
            catch (Exception ex)
            {
                // Every failure inside the try, including the ApplicationExceptions thrown above,
                // is wrapped here with the target URI.
                throw new ApplicationException("Unable to request access token @ " + uri + ".", ex);
            }
        }


        private static string CreateBasicAuthHeaderValue(string username, string password)
        {
            string authToken = username + ":" + password;
            // Encoding.ASCII turns each non-ASCII character into '?', so such credentials are sent
            // altered.
            string base64Token = Convert.ToBase64String(Encoding.ASCII.GetBytes(authToken));
            return "Basic " + base64Token;
        }


        /// <summary>
        /// Pairs are joined with '&amp;' in enumeration order, and a null or empty key or value
        /// becomes an empty string.
        /// </summary>
        private static string GetFormUrlEncodedContent(IEnumerable<KeyValuePair<string, string>> nameValueCollection)
        {
            if (nameValueCollection == null)
                throw new ArgumentNullException("nameValueCollection");


            

            // Encode and concatenate data
            StringBuilder builder = new StringBuilder();
            foreach (KeyValuePair<string, string> pair in nameValueCollection)
            {
                if (builder.Length > 0)
                    builder.Append('&');

                builder.Append(Encode(pair.Key));
                builder.Append('=');
                builder.Append(Encode(pair.Value));
            }
            
            return builder.ToString();
        }

        private static string Encode(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return String.Empty;
            }

            // Spaces are escaped and then turned into '+', as form encoding expects: "a b" becomes
            // "a+b".
            return Uri.EscapeDataString(data).Replace("%20", "+");
        }
    }
}
