/*
 * License restriction that passes only when one of its listed IP addresses belongs to the machine
 * it runs on. The addresses come from a comma-separated XML attribute. Setup resolves the local
 * host name through DNS and sets IsValid on the first listed address found among the results.
 * InternalValidate then throws unless IsValid was set. SignData and Description reuse the same
 * comma-separated text, and more than one address raises the required license version to 4.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Serialization;

using QuasaRo.Common.License;
namespace QuasaRo.Core.License.Valnomex.RestrictionTypes
{
    public class IPAddressRestriction : Restriction
	{
		List<IPAddress> _ipAddresses;

		/// <summary>
		/// The IPAddress to restrict to. Can be a comma seperated list of addresses
		/// </summary>
		[XmlAttribute("ipAddress")]
        public string Address
		{
			get
			{
				if (_ipAddresses == null)
					return string.Empty;

				StringBuilder str = new StringBuilder();
				foreach(var ip in _ipAddresses)
				{
					if (str.Length > 0)
						str.Append(",");

					str.Append(ip.ToString());
				}

				return str.ToString();
			}
			set
			{
				try
				{
					_ipAddresses = new List<IPAddress>();

					foreach(var address in value.Split(','))
					{
						if(!string.IsNullOrEmpty(address))
							_ipAddresses.Add(IPAddress.Parse(address));
					}
				}
				catch(Exception e)
				{
					throw new LicenseException("Error parsing ipAddress " + value, e);
				}
			}
		}

		public override string Description
		{
			get { return "Restricts running to the ip address " + Address; }
		}

		public override string SignData
		{
			get { return GetType().Name + ":" + Address; }
		}

        /// <summary>
        /// License version 4 was required to support ip address range
        /// </summary>
        public override int RequiredLicenseVersion {
            get
            {
                if (_ipAddresses != null && _ipAddresses.Count > 1)
                    return 4;

                return 1;
            }
        }

		public IPAddressRestriction()
		{
		}

		public IPAddressRestriction(params IPAddress[] ipAddress)
		{
			_ipAddresses = new List<IPAddress>(ipAddress.Length);
			_ipAddresses.AddRange(ipAddress);
		}

		protected override void InternalValidate()
		{
			if (!IsValid)
				throw new ValidationException("This license is restricted to ip address " + Address);
		}

		protected override void Setup()
		{
			if(_ipAddresses == null || _ipAddresses.Count==0)
				throw new ValidationException("No ip address supplied. Restriction failed");

			// Each call asks DNS for the addresses of this machine's own host name.
			IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());

			foreach (IPAddress ip in _ipAddresses)
			{
				if (IsIPAddressValid(ip,host.AddressList))
				{
					IsValid = true;
					break;
				}
			}

			base.Setup();
		}

		static bool IsIPAddressValid(IPAddress ipAddress, IPAddress[] hostAddresses)
		{
			// IPAddress.None and loopback addresses never match, even when the host lists them.
			if (ipAddress.Equals(IPAddress.None) || IPAddress.IsLoopback(ipAddress)) return false;
			
			if (hostAddresses.Contains(ipAddress)) return true;

			return false;
		}

		public override bool Equals(object obj)
		{
			if (this == obj) return true;

			IPAddressRestriction other = obj as IPAddressRestriction;
			if (other == null) return false;

			// A null list and an empty list count as equal; otherwise addresses are compared in
			// order, so the same set in another order is unequal.
			if (_ipAddresses == null || _ipAddresses.Count == 0)
			{
				if (other._ipAddresses == null || other._ipAddresses.Count == 0) return true;
			}
			
			if (_ipAddresses == null || other._ipAddresses == null)
				return false;

			if (_ipAddresses.Count != other._ipAddresses.Count)
				return false;

			for(int i=0;i<_ipAddresses.Count;i++)
			{
				if (!object.Equals(_ipAddresses[i], other._ipAddresses[i]))
					return false;
			}

			return true;
		}

		public override int GetHashCode()
		{
			// XOR ignores order, so lists that are equal under Equals always hash alike.
			if (_ipAddresses == null || _ipAddresses.Count == 0) return 0;

			int hash = 0;
            foreach (IPAddress ip in _ipAddresses)
            {
                hash ^= ip.GetHashCode();
            }

            return hash;
		}
	}
}
