/*
 * License restriction that passes only when a network adapter of this machine has one of the
 * listed MAC addresses. The list comes from a comma-separated XML attribute. Setup reads the
 * adapters' addresses through NetworkInterface and turns to WMI only when that read throws. Each
 * candidate is compared with the list after both sides are reduced to lowercase hex digits. A
 * match sets IsValid, and InternalValidate throws unless it is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.Core.License.Valnomex.RestrictionTypes
{
    public class MACRestriction : Restriction
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(MACRestriction));

		string[] _macAddresses;

		/// <summary>
		/// The MAC address (physical) address to restrict to. Can be a comma separated list
		/// </summary>
		[XmlAttribute("macAddress")]
		public string MACAddress
		{
			get
			{
				if (_macAddresses == null || _macAddresses.Length == 0)
					return string.Empty;

				return string.Join(",", _macAddresses);
			}
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					_macAddresses = null;
					return;
				}

				// Dashes become colons and spaces are dropped before splitting, so
				// "AA-BB-CC-DD-EE-FF, 11-22-33-44-55-66" is stored as AA:BB:CC:DD:EE:FF and
				// 11:22:33:44:55:66; case is kept.
				value = value.Replace("-", ":");
				value = value.Replace(" ", "");
				_macAddresses = value.Split(',');
			}
		}

		public override string Description
		{
			get { return "Restricts usage to the mac address " + MACAddress; }
		}

		public override string SignData
		{
			get { return GetType().Name + ":" + MACAddress; }
		}

        /// <summary>
        /// License version 4 was required to support multiple mac address
        /// </summary>
        public override int RequiredLicenseVersion
        {
            get
            {
                if (_macAddresses != null && _macAddresses.Length > 1)
                    return 4;

                return 1;
            }
        }

		public MACRestriction()
		{
		}

		public MACRestriction(string macAddress)
		{
			MACAddress = macAddress;
		}

		protected override void InternalValidate()
		{
			if (!IsValid)
				throw new ValidationException("This license is restricted to macAddress " + MACAddress);
		}

		protected override void Setup()
		{
			Log.Info("Setup " + Description);
			bool isValidated = false;

			try
			{
				// The address properties are iterators, so errors from reading the adapters
				// surface inside ValidateMacAddress and are caught here.
				ValidateMacAddress(MacAddressesUsingNetworkInterface);
				isValidated = true;
			}
			catch (Exception x)
			{
				Log.Error("Error validating using network interface", x);
			}

			if (!isValidated)
			{
				try
				{
					// A failure here is logged and rethrown, so Setup ends with the exception and
					// base.Setup is not reached.
					ValidateMacAddress(MacAddressesUsingWmi);
				}
				catch (Exception x)
				{
					Log.Error("Error validating using wmi", x);
					throw;
				}
			}

			base.Setup();
		}

		internal static IEnumerable<string> MacAddressesUsingNetworkInterface
        {
            get
			{
				NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
				if (interfaces.Length < 1)
                    yield break;

                foreach (var iface in interfaces)
				{
					var address = iface.GetPhysicalAddress();
					// Only 6-byte physical addresses are kept, which drops adapters reporting
					// none; PhysicalAddress.ToString gives the hex digits without separators.
					if (address.GetAddressBytes().Length != 6)
						continue;
					
					yield return address.ToString();
				}
			}
		}

		internal static IEnumerable<string> MacAddressesUsingWmi
		{
			get
			{
				//This wmi class works on windows 7 & 2008 R2 (win 7 is the client OS most likely to be used)
				ManagementClass mgmtClass = new ManagementClass("Win32_NetworkAdapter");
				using (ManagementObjectCollection objCollection = mgmtClass.GetInstances())
				{
					foreach (ManagementObject obj in objCollection)
					{
						var macAddress = obj?["MacAddress"];
						// Adapters with no MAC address, no manufacturer or the manufacturer
						// Microsoft are skipped.
						if (macAddress == null || obj["Manufacturer"] == null || obj["Manufacturer"].ToString() == "Microsoft")
							continue;

						yield return macAddress.ToString();
					}
				}
			}
		}

		void ValidateMacAddress(IEnumerable<string> addresses)
		{
			foreach (var address in addresses)
			{
				// The first matching adapter sets IsValid; with no match IsValid is left as it
				// was.
				if (IsMacAddressValid(address, _macAddresses))
				{
					IsValid = true;
					break;
				}
			}
		}

		static bool IsMacAddressValid(string macAddress, ICollection<string> adresses)
		{
			if (string.IsNullOrEmpty(macAddress)) return false;
			if (adresses == null || adresses.Count == 0) return false;

			// Both sides lose every non-hex character and are lowercased, so "AA:BB:CC:DD:EE:FF"
			// and "aabbccddeeff" compare equal.
			macAddress = FormatMacAddress(macAddress);

			foreach (string add in adresses)
			{
				string add2 = FormatMacAddress(add);

				if (string.Equals(macAddress, add2, StringComparison.InvariantCultureIgnoreCase))
					return true;
			}

			return false;
		}

		static string FormatMacAddress(string mac)
		{
			return Regex.Replace(mac, "[^A-F0-9]+", "", RegexOptions.IgnoreCase).ToLower();
		}

		public override bool Equals(object obj)
		{
			if (this == obj) return true;

			MACRestriction other = obj as MACRestriction;
			if (other == null) return false;

			// Equals compares the stored strings exactly and in order, so lists differing only in
			// case or order are unequal here even though matching ignores both; null and empty
			// lists are equal.
			if (_macAddresses == null || _macAddresses.Length == 0)
			{
				if (other._macAddresses == null || other._macAddresses.Length == 0) return true;
			}
			
			if (_macAddresses == null || other._macAddresses == null)
				return false;

			if (_macAddresses.Length != other._macAddresses.Length)
				return false;

			for(int i=0;i<_macAddresses.Length;i++)
			{
				if (!object.Equals(_macAddresses[i], other._macAddresses[i]))
					return false;
			}

			return true;
		}

		public override int GetHashCode()
		{
            if (_macAddresses == null || _macAddresses.Length == 0)
                return 0;

            int hash = 0;
			// XOR of the string hashes ignores order, so lists equal under Equals hash alike.
			for (int i = 0; i < _macAddresses.Length; i++)
			{
				hash ^= _macAddresses[i].GetHashCode();
			}

			return hash;
		}
	}
}
