/*
 * Returns MacAddressUtil.GetMacAddress() as the key and reports that the key can change.
 */
namespace QuasaRo.Common.Lib.Web
{
	public class MacAuthKeyReader : IAuthKeyReader
	{
		public bool CanChange => true;

		public string ReadAuthKey()
		{
			return MacAddressUtil.GetMacAddress();
		}
	}
}
