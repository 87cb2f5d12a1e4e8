using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using Newtonsoft.Json.Serialization;

namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    public static class HttpRequestMessageExtensions
    {
        /// <summary>
        /// 200 with the value as JSON with camelCase property names, whatever formatter the
        /// request would get otherwise.
        /// </summary>
        public static HttpResponseMessage CreateJsonCamelCaseResponse<T>(this HttpRequestMessage request, T value)
        {
            var formatter = new JsonMediaTypeFormatter();
            formatter.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            return request.CreateResponse(HttpStatusCode.OK, value, formatter);
        }

        /// <summary>
        /// 200 OK without content.
        /// </summary>
        public static HttpResponseMessage CreateSuccessResponse(this HttpRequestMessage request)
        {
            return request.CreateResponse(HttpStatusCode.OK);
        }

        /// <summary>
        /// A body parameter that did not bind (null) ends the request with 400 Bad Request.
        /// </summary>
        public static void ValidateBodyParameterNotNull<T>(this HttpRequestMessage request, T value)
        {
            if (value == null)
            {
                throw new HttpResponseException(request.CreateErrorResponse(HttpStatusCode.BadRequest, "The request body is missing or could not be read."));
            }
        }
    }
}
