/*
 * Sends REST calls over HttpWebRequest and turns the HTTP responses into .NET objects. Call builds
 * the URL from the proxy's base URI, the resource name and the API version, and turns the argument
 * into a request body. CallWithContent then sets the timeout, auth token and cookies from
 * ServiceClientProxy, sends the request, and passes a 200 response to DeserializeResponse. Error
 * responses become client exceptions, and a 401 is retried once with a fresh token.
 * ServiceClientProxy holds the shared state (base URI, timeout, AuthUtil, cookies) and must be set
 * before any call.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using QuasaRo.Client.Authentication;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Common.Lib.Wcf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuasaRo.Client.Net;

namespace QuasaRo.Client.Rest
{
    /// <summary>
    /// ServiceClientProxy is read on every request, for the URL, the timeout, the auth token and
    /// the cookies, so it must be assigned before Call is used.
    /// </summary>
    internal class ClientProxyHttpInvoker : IClientProxyInvoker, IRestClientProxyInvoker
    {

        /// <summary>
        /// Shared by request and response serialization and by error-body parsing: objects carry a
        /// type name in simple assembly form resolved through the QuasaRoTypeBinder, and null or
        /// default-valued members are left out of written JSON.
        /// </summary>
        internal static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings()
        {
            TypeNameHandling = TypeNameHandling.Objects,
            TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore,
            SerializationBinder = new QuasaRo.Common.Serialization.QuasaRoTypeBinder("response data")
        };

        public IServiceClientProxy ServiceClientProxy { get; set; }

        [Obsolete("Use Call with ApiVersion parameter")]
        public object Call(string name, string method, object argument, Type returnType)
        {
            // V0 makes CalculateUrl add no version query parameter.
            return Call(name, method, argument, returnType, ApiVersion.V0);
        }
        public object Call(string name, string method, object argument, Type returnType, ApiVersion version)
        {
            // Body selection: a Stream is sent as-is, a null argument sends no body
            // (CallWithContent then sets Content-Length 0), and anything else is serialized to
            // UTF-8 JSON.
            var url = CalculateUrl(name, version);
            IRequestContent requestContent = null;

            if (argument is Stream stream)
            {
                requestContent = new StreamRequestContent(stream);
            }
            // If argument is an un named type i.e. an anonymous type...
            else if (argument != null)
            {
                string content;
                var argumentType = argument.GetType();
                if (argumentType.IsAnonymousType())
                {
                    //A very dirty way of serializing fields with astrixs (*) in their names :-/
                    var builder = new StringBuilder();
                    using (var jwriter = new JsonTextWriter(new StringWriter(builder)))
                    {
                        jwriter.WriteStartObject();

                        // Each private instance field's name has its key between the first '<' and
                        // the first '>', so a field named "<Id>x" is written with the key "Id".
                        var fields = argumentType.GetFields(BindingFlags.Instance | BindingFlags.NonPublic);

                        foreach (var field in fields)
                        {
                            var value = field.GetValue(argument);
                            var keyName = field.Name;
                            var start = keyName.IndexOf('<') + 1;
                            var end = keyName.IndexOf('>');
                            var orgKeyName = keyName.Substring(start, end - start);
                            jwriter.WritePropertyName(orgKeyName);
                            // Each value is serialized on its own with SerializerSettings and
                            // inserted as raw JSON, so nested objects keep their type names and
                            // omitted defaults.
                            var valueContent = JsonConvert.SerializeObject(value, SerializerSettings);
                            jwriter.WriteRawValue(valueContent);
                        }

                        jwriter.WriteEndObject();
                    }
                    content = builder.ToString();
                }
                else
                {
                    if (argument is JObject jobj)
                    {
                        // A JObject is sent as its own JSON text and does not pass through
                        // SerializerSettings.
                        content = jobj.ToString();
                    }
                    else
                    {
                        content = JsonConvert.SerializeObject(argument, SerializerSettings);
                    }
                }
                requestContent = new JsonRequestContent(Encoding.UTF8.GetBytes(content));
            }
            return CallWithContent(url, method, requestContent, returnType, false);
        }

        internal string CalculateUrl(string name, ApiVersion version)
        {
            var url = VirtualPathUtility.AppendTrailingSlash(ServiceClientProxy.BaseUri.ToUrl()) + name;

            if (version > ApiVersion.V0)
            {
                // A name that already has a query string gets '&' so the version becomes one more
                // parameter instead of a second '?'.
                if (name.Contains("?"))
                {
                    url += "&";
                }
                else
                {
                    url += "?";
                }
                url += $"v={version}";
            }
            return url;
        }

        /// <summary>
        /// forceNewAuthToken is false on the first attempt; the method only calls itself with true
        /// after a 401, so there is at most one retry.
        /// </summary>
        private object CallWithContent(string url, string method,
            IRequestContent requestContent, Type returnType, bool forceNewAuthToken = false)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = false; // Need to be able to communicate with IIS.
            // With no proxy timeout, the HttpWebRequest default stays in effect.
            if (ServiceClientProxy.Timeout.HasValue)
            {
                request.Timeout = ServiceClientProxy.Timeout.Value;
            }
            request.Method = method;
            request.Headers.Add("X-Requested-With", "XMLHttpRequest");

            // The token is sent only when non-empty; passing forceNewAuthToken true asks AuthUtil
            // for a new token instead of a cached one.
            var authToken = ServiceClientProxy.AuthUtil.GetAuthToken(forceNewAuthToken);
            if (!string.IsNullOrEmpty(authToken))
            {
                request.Headers.Add(HttpRequestHeader.Authorization, authToken);
            }
            var cookies = ServiceClientProxy.Cookies;
            if (cookies != null && cookies.Count > 0)
            {
                request.CookieContainer = new CookieContainer(cookies.Count);
                foreach (var pair in cookies)
                {
                   // Every stored pair becomes a cookie with path "/" scoped to the request host,
                   // so it is sent whatever the resource path is.
                   var cookie = new Cookie(pair.Key, pair.Value, "/", request.RequestUri.Host);
                   request.CookieContainer.Add(cookie);
                }
            }

            if (requestContent != null)
            {
                request.ContentType = requestContent.ContentType;
                if (requestContent.ContentLength.HasValue)
                {
                    request.ContentLength = requestContent.ContentLength.Value;
                }
                try
                {
                    // Write failures are wrapped with the URL, content type and length so the
                    // failing request can be told apart.
                    requestContent.WriteContent(request);
                }
                catch (Exception e)
                {
                    throw new QuasaRoException("Error calling REST api " + url +
                        " Content-type:" + request.ContentType +
                        " Content-Length:" + request.ContentLength, e);
                }
            }
            else
            {
                request.ContentLength = 0;
            }
            IHttpWebResponse response = null;

            try
            {
                // GetResponse throws WebException for error statuses, so those responses reach the
                // catch block below rather than this status check.
                response = new HttpWebResponseWrapper((HttpWebResponse)request.GetResponse());

                // A 204 returns null without reading a body, even when returnType is not void.
                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    return null;
                }
                // Other success codes such as 201 are rejected here. This exception is not a
                // WebException, so it leaves through the outer finally only.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new QuasaRoException(
                        $"CallWithContent to '{request.RequestUri}' failed {response.StatusCode}; {response.StatusDescription}");
                }

                return DeserializeResponse(returnType, response);
            }
            catch (WebException webException)
            {
                // The cached token is dropped on every WebException, including timeouts and
                // connection failures, before the cause is known.
                ServiceClientProxy.AuthUtil.ClearAuthToken();
                try
                {
                    // Failures without an HTTP response, such as connection errors, are rethrown
                    // unchanged.
                    if (!(webException.Response is HttpWebResponse errorResponse))
                    {
                        //No information about error so we need to re-throw
                        throw;
                    }
                    var exceptionResponse = new HttpWebResponseWrapper(errorResponse);
                    switch (exceptionResponse.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            // The retry sends the same url, method and requestContent again, now
                            // with a new token; a second 401 falls through to the throw.
                            if (forceNewAuthToken == false)
                            {
                                //Retry since the authorization token timeout has expired!
                                return CallWithContent(url, method, requestContent, returnType, true);
                            }
                            throw new QuasaRoClientException("The client is unauthorized to access the requested resource",
                                webException);

                        case HttpStatusCode.BadRequest:
                        // For these codes the body is parsed into a server-side exception and
                        // attached as the inner exception.
                        case HttpStatusCode.InternalServerError:
                            throw new QuasaRoClientException("Error returned from call to " + url,
                                CreateException(exceptionResponse));
                        default:
                            throw new QuasaRoClientException("Unhandled Error returned from call to " + url, webException);
                    }
                }
                finally
                {
                    // The error response is closed on every path out of this block, including
                    // after the retry returns.
                    webException.Response?.Close();
                }
            }
            finally
            {
                // Closes the successful response once it has been deserialized, or after a non-OK
                // status has thrown.
                response?.Close();
            }
        }

        /// <summary>
        /// Returns rather than throws, so any failure while reading or parsing the body becomes the
        /// inner exception itself.
        /// </summary>
        private Exception CreateException(HttpWebResponseWrapper httpWebResponse)
        {
            try
            {
                using (var stream = httpWebResponse.GetResponseStream())
                {
                    if (stream == null)
                    {
                        throw new QuasaRoException("Cannot get response stream from response");
                    }
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        var exceptionJson = reader.ReadToEnd();
                        // Any body containing the text "WebFaultDetail" takes the fault-detail
                        // path, which DetailHelper maps to an exception; every other body is read
                        // as an HttpError.
                        if (exceptionJson.Contains("WebFaultDetail"))
                        {
                            var wfd = JsonConvert.DeserializeObject<WebFaultDetail>(exceptionJson, SerializerSettings);
                            return ClientProxyBase.DetailHelper.CreateException(wfd);
                        }
                        var httpError = JsonConvert.DeserializeObject<HttpError>(exceptionJson, SerializerSettings);
                        return new QuasaRoServerException(httpError);
                    }
                }
            }
            catch (Exception exception)
            {
                return exception;
            }
        }


        internal static object DeserializeResponse(Type type, IHttpWebResponse response)
        {
            // A void return type skips the body and content-type check entirely.
            if (type == typeof(void))
            {
                return null;
            }
            var contentType = GetContentType(response.ContentType);

            object responseData;
            // The media type is compared in lower case, so "Application/JSON" matches too; other
            // types such as text/html throw NotSupportedException.
            switch (contentType.ToLower())
            {
                case "application/json":
                    responseData = DeserializeJsonResponse(type, response);
                    break;

                case "application/xml":
                    responseData = DeserializeXmlResponse(type, response);
                    break;

                default:
                    throw new NotSupportedException("Cannot deserialize response of type " + contentType);
            }

            return responseData;
        }

        private static string GetContentType(string contentTypeHeaderValue)
        {
            if (string.IsNullOrEmpty(contentTypeHeaderValue))
            {
                return null;
            }
            var contentType = contentTypeHeaderValue;
            // Parameters after the first ';' are dropped: "application/json; charset=utf-8" gives
            // "application/json".
            var semIdx = contentTypeHeaderValue.IndexOf(';');
            if (semIdx >= 0)
            {
                contentType = contentTypeHeaderValue.Substring(0, semIdx);
            }
            contentType = contentType.Trim();

            return contentType;
        }

        private static object DeserializeXmlResponse(Type type, IHttpWebResponse response)
        {
            using (var stream = response.GetResponseStream())
            {
                if (stream == null)
                {
                    throw new QuasaRoException("Cannot get response stream from response");
                }
                // The second argument is the default XML namespace expected on the root element.
                var serializer = new XmlSerializer(type, "http://schemas.microsoft.com/2003/10/Serialization/");

                using (XmlReader reader = XmlReader.Create(stream))
                {
                    return serializer.Deserialize(reader);
                }
            }
        }

        private static object DeserializeJsonResponse(Type type, IHttpWebResponse response)
        {
            using (var stream = response.GetResponseStream())
            {
                if (stream == null)
                {
                    throw new QuasaRoException("Cannot get response stream from response");
                }
                using (StreamReader reader = new StreamReader(stream))
                {
                    var json = reader.ReadToEnd();
                    // With a type the JSON is bound to it using the shared settings, so $type
                    // names in the body go through the binder.
                    if (type != null)
                    {
                        return JsonConvert.DeserializeObject(json, type, SerializerSettings);
                    }
                    // With no type the result is untyped: a body starting with '[' becomes a
                    // JArray, and anything else is parsed as a JObject.
                    if (json.StartsWith("["))
                    {
                        return JArray.Parse(json);
                    }
                    return JObject.Parse(json);
                }
            }
        }
    }
}
