/*
 * Adds fetching the token as a SecurityToken object to IXmlTokenAuthUtil.
 */
using System.IdentityModel.Tokens;

namespace QuasaRo.Client.Authentication {
	public interface ISecurityTokenAuthUtil : IXmlTokenAuthUtil {
		SecurityToken GetToken();
	}
}
