/*
 * Exception carrying the HTTP status code alongside the error message for a failed request.
 */
namespace QuasaRo.Core.Search.Azure
{
	using System;
	using System.Net;

	public class ApiException : Exception
	{
		public ApiException(HttpStatusCode statusCode, string message)
						: base(message)
		{
			StatusCode = statusCode;
		}

		public HttpStatusCode StatusCode { get; }
	}
}
