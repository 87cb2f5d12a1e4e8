using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using QuasaRo.Core.DataExchangePlugin.AdminService;
using QuasaRo.Core.DataExchangePlugin.InboundService;
using QuasaRo.Client;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;
using QuasaRo.DataExchange.Common.Configuration;
using Newtonsoft.Json;

namespace QuasaRo.Core.DataExchangePlugin.Util
{
    public static class AuthHelper
    {
        /// <summary>
        /// Builds a basic authentication value from user and secret and attaches it twice to the
        /// current operation context: as an HTTP Authorization header and as a SOAP message header.
        /// Callers must open an OperationContextScope first, since OperationContext.Current is
        /// dereferenced here.
        /// </summary>
        static void prepareCreadentials(string user, string secret)
        {
            // Encoding.Default is the machine's ANSI code page, so non-ASCII characters in user or
            // secret may encode differently on another machine. A colon in the user name would
            // make the split at the server ambiguous.
            var authHeader = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(user + ":" + secret));

            // Add the authorization to for each call in the current operation context's outgoing message properties

            var httpRequestProperty = new HttpRequestMessageProperty();
            httpRequestProperty.Headers.Add(System.Net.HttpRequestHeader.Authorization, authHeader);

            // Setting the property by name replaces any HTTP request property already set in this
            // context rather than merging with it.
            OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = httpRequestProperty;

            // The same value is also sent as a SOAP header in the service's namespace, so it
            // reaches the service whether it reads transport headers or message headers.
            var header = MessageHeader.CreateHeader("Authorization", @"http://www.valnomex.se/dataexchange/v1/", authHeader);

            OperationContext.Current.OutgoingMessageHeaders.Add(header);

        }
        /// <summary>
        /// Gets the access ticket using a instanced client with username and password in headers
        /// </summary>
        /// <param name="client"></param>
        /// <param name="user"></param>
        /// <param name="secret"></param>
        /// <returns></returns>
        public static string GetAccessTicketWithCredentials(this AdminServiceSoapClient client, string user, string secret)
        {
            // The scope binds the headers to this client's channel only for the duration of the
            // single GetAccessTicket call; disposing it restores the previous context.
            using (new OperationContextScope(client.InnerChannel))
            {
                prepareCreadentials(user, secret);
                return client.GetAccessTicket();
            }
        }
        /// <summary>
        /// Gets the access ticket using a instanced client with username and password in headers
        /// </summary>
        /// <param name="client"></param>
        /// <param name="user"></param>
        /// <param name="secret"></param>
        /// <returns></returns>
        public static string GetAccessTicketWithCredentials(this InboundServiceSoapClient client, string user, string secret)
        {
            // Same pattern as the admin client: headers apply only to the call made inside this
            // scope.
            using (new OperationContextScope(client.InnerChannel))
            {
                prepareCreadentials(user, secret);
                return client.GetAccessTicket();
            }
        }

    }
}
