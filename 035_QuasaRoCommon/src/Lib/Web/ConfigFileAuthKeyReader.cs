/*
 * Reads the key from the common options, and CanChange false stops the validator from rereading
 * it.
 */
using QuasaRo.Common.Extensions;

namespace QuasaRo.Common.Lib.Web;

public class ConfigFileAuthKeyReader : IAuthKeyReader
{
	public string ReadAuthKey() => QuasaRoCommonConfigUtil.Options.IdentityHandlerAuthKey;

	public bool CanChange => false;
}
