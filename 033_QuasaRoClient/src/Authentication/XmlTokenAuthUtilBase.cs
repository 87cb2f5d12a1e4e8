/*
 * Exchanges the XML token from the subclass's GetTokenAsXml for a registered ticket by posting it
 * to the core service. The reply is cached until TokenExpires. GetRegisteredAuthToken is the entry
 * point. Subclasses set ClientConfiguration and keep TokenExpires current when they fetch a token,
 * because this class only reads it.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using QuasaRo.Client.Configuration;
using QuasaRo.Common;

namespace QuasaRo.Client.Authentication
{
    public abstract class XmlTokenAuthUtilBase : IXmlTokenAuthUtil
    {
        private string _registeredToken;

        public ClientConfigurationSection ClientConfiguration { get; protected set; }
        public DateTime TokenExpires { get; protected set; }

        protected XmlTokenAuthUtilBase()
        {
            // MinValue makes every cache look expired until a subclass first fetches a token.
            TokenExpires = DateTime.MinValue;
        }

        public string GetRegisteredAuthToken()
        {
            if (TokenExpires < DateTime.Now)
            {
                _registeredToken = null;
            }
            // Registration happens only when the cached reply is null, and GetTokenAsXml runs
            // first, which may refresh the token and TokenExpires.
            return _registeredToken ?? (_registeredToken = RegisterTicket(GetTokenAsXml()));
        }

        public abstract string GetTokenAsXml();

        private string RegisterTicket(string ticket)
        {
            Uri requestAddress = new Uri(new Uri(ClientConfiguration.QuasaRoCore.CurrentAddress), "identityservice/registerTicket");
            try
            {
                var request = WebRequest.Create(requestAddress) as HttpWebRequest;
                if (request == null)
                {
                    throw new ApplicationException("Cannot create request for " + requestAddress);
                }
                // The timeout is in milliseconds, about ten seconds.
                request.Timeout = 10001;
                request.ContentType = "text/xml";
                request.Method = "POST";
                var bytes = Encoding.UTF8.GetBytes(ticket);
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // GetResponse already throws for error statuses, so this check catches other
                    // non-200 replies, such as 204.
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new QuasaRoException("RegisterTicket failed: " + response.StatusCode + "; " + response.StatusDescription);
                    try
                    {
                        var responseStream = response.GetResponseStream();
                        if (responseStream == null)
                        {
                            throw new QuasaRoException("Cannot get response stream from response");
                        }
                        using (var reader = new StreamReader(responseStream))
                        {
                            // The whole response body is returned as the registered token. It is
                            // read as UTF-8 unless a byte-order mark says otherwise.
                            return reader.ReadToEnd();
                        }
                    }
                    finally
                    {
                        response.Close();
                    }
                }
            }
            catch (Exception err)
            {
                // Every failure, including the QuasaRoExceptions thrown above, is wrapped once
                // more with the request address.
                throw new QuasaRoException("Unable to register ticket @ " + requestAddress + ".", err);
            }
        }
    }
}
