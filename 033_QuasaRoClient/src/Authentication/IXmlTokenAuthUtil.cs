/*
 * Contract for token helpers: configuration, token expiry, XML token text and a registered
 * authorization token.
 */
using System;
using QuasaRo.Client.Configuration;

namespace QuasaRo.Client.Authentication {
	public interface IXmlTokenAuthUtil {
		ClientConfigurationSection ClientConfiguration { get; }
		DateTime TokenExpires { get; }
		string GetTokenAsXml();
		string GetRegisteredAuthToken();
	}
}
