/*
 * Queries WMI Win32_NetworkAdapterConfiguration instances to read or check the MAC address of
 * IP-enabled network adapters. Both methods enumerate the adapters afresh on each call and dispose
 * each object they visit.
 */
#region

using System;
using System.Management;

#endregion

namespace QuasaRo.Common.Lib
{
	public static class MacAddressUtil
	{
		public static string GetMacAddress()
		{
			var mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
			var moc = mc.GetInstances();
			var macAddress = string.Empty;

			foreach (var mo in moc)
			{
				using (var mo2 = (ManagementObject)mo)
				{
					// Takes the first IP-enabled adapter in WMI's enumeration order; an empty
					// result means no such adapter was found.
					if (macAddress == string.Empty)
					{
						if ((bool)mo2["IPEnabled"])
						{
							macAddress = mo2["MacAddress"].ToString();
							break;
						}
					}
				}
			}
			return macAddress;
		}

		public static bool ValidateMacAddress(string macAddress)
		{
			var mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
			var moc = mc.GetInstances();

			foreach (var mo in moc)
			{
				using (var mo2 = (ManagementObject)mo)
				{
					if ((bool)mo2["IPEnabled"] && string.Equals(mo2["MacAddress"].ToString(), macAddress, StringComparison.InvariantCultureIgnoreCase))
					{
						return true;
					}
				}
			}

			return false;
		}
	}
}
