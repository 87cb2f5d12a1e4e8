/*
 * Limits a license to machines that resolve as members of a given DNS domain. Setup collects this
 * machine's IP addresses from WMI network adapter configurations. It then resolves several host
 * names inside the domain and marks the restriction valid if any non-loopback local address
 * appears among the results. InternalValidate only reports that flag, so the network work happens
 * once per instance. Extra host names from the license file widen the set of names that are tried.
 */
#region Using directives

using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.Net;
using System.Xml.Serialization;

#endregion

namespace QuasaRo.Core.License.Valnomex.RestrictionTypes {
    public class DomainRestriction : Restriction {
        private string _domainName;
        private List<string> _hostNames;

        public DomainRestriction() { }

        public DomainRestriction(string domainName) {
            DomainName = domainName;
        }

        [XmlAttribute("domainName")]
        public string DomainName {
            get => _domainName;
            set {
                // The domain name is trimmed and lower-cased on every assignment, including during
                // deserialization, so comparisons and the signed text use the normalized form.
                _domainName = value;
                if (_domainName != null) {
                    _domainName = _domainName.Trim().ToLower();
                }
            }
        }

        [XmlElement("HostName")]
        public string[] XMLHostNames {
            // Returns null when no host names were ever set, so no HostName elements are written.
            // Assigning null stores an empty list.
            get => _hostNames?.ToArray();
            set {
                if (value != null) {
                    _hostNames = new List<string>(value);
                } else {
                    _hostNames = new List<string>();
                }
            }
        }

        [XmlIgnore]
        public string this[int index] {
            get {
                // Checked against Count so an unset list reports an out-of-range index rather than
                // a null reference.
                if ((index < 0) || (index >= Count)) {
                    throw new System.IndexOutOfRangeException("index " + index + " is out of range");
                }

                return _hostNames[index];
            }
            set {
                if ((index < 0) || (index >= Count)) {
                    throw new System.IndexOutOfRangeException("index " + index + " is out of range");
                }

                _hostNames[index] = value;
            }
        }

        [XmlIgnore]
        public int Count => _hostNames?.Count ?? 0;

        public override string Description => "Restricts running to the domain " + (DomainName ?? "");

        /// <summary>
        /// Only the domain name goes into the signed text; the host name list is not part of it.
        /// </summary>
        public override string SignData => GetType().Name + ":" + DomainName;

        public override int RequiredLicenseVersion => 2;

        protected override void InternalValidate() {
            // IsValid was set during Setup. The message includes the local host name so a user can
            // add it to the license.
            if (!IsValid) {
                var hostname = Dns.GetHostName().ToLower();
                throw new ValidationException("This license is restricted to the domain " + DomainName + ".\n" + "If the computer is part of the domain, make sure that the computername (" + hostname + ") is listed in the license file.");
            }
        }

        protected override void Setup() {
            // An empty or missing domain is a ValidationException, which Restriction.Validate
            // passes through unwrapped.
            if ((DomainName == null) || (DomainName.Length == 0)) {
                throw new ValidationException("Can't restrict to an empty domainName");
            }

            var search = new ManagementObjectSearcher(new SelectQuery("select * from Win32_NetworkAdapter"));
            var addressList = new ArrayList();

            foreach (ManagementObject obj in search.Get()) {
                var colRelatedManagementObjects = obj.GetRelated("Win32_NetworkAdapterConfiguration");
                foreach (ManagementObject objConfiguration in colRelatedManagementObjects) {
                    // Only adapters with IP enabled are used; each can report several addresses,
                    // which may be IPv4 or IPv6.
                    if ((bool)objConfiguration["IPEnabled"]) {
                        var ipAddresses = (string[])objConfiguration["IPAddress"];

                        foreach (var val in ipAddresses) {
                            var ip = IPAddress.Parse(val);
                            addressList.Add(ip);
                        }
                    }
                }
            }

            var queryHostNames = new ArrayList();
            if ((_hostNames != null) && (_hostNames.Count > 0)) {
                queryHostNames.AddRange(_hostNames);
            }

            queryHostNames.Insert(0, Dns.GetHostName());
            queryHostNames.Insert(1, "www");

            // The loop stops at the first match because IsValid is part of the loop condition.
            for (var j = 0; j < queryHostNames.Count && !IsValid; j++) {
                try {
                    var hostEntry = Dns.GetHostEntry(queryHostNames[j] + "." + DomainName);
                    for (var i = 0; i < addressList.Count && !IsValid; i++) {
                        var ip = (IPAddress)addressList[i];

                        // Loopback addresses are skipped so that a name resolving to the local
                        // loopback cannot count as a match.
                        if (!IPAddress.IsLoopback(ip)) {
                            foreach (var address in hostEntry.AddressList) {
                                if (address.Equals(ip)) {
                                    IsValid = true;
                                    break;
                                }
                            }
                        }
                    }
                } catch {
                }
            }

            // Reached only when no exception was thrown above, so a failed Setup is attempted
            // again on the next Validate call.
            base.Setup();
        }

        public void Add(string hostname) {
            if (hostname == null) {
                throw new System.ArgumentNullException(nameof(hostname));
            }

            // The list is created lazily here, matching the null-tolerant Count and indexer.
            if (_hostNames == null) {
                _hostNames = new List<string>();
            }

            _hostNames.Add(hostname);
        }

        public override bool Equals(object obj) {
            if (this == obj) {
                return true;
            }

            var other = obj as DomainRestriction;
            if (other == null) {
                return false;
            }

            // Equality and hashing use only the normalized domain name; the host names are
            // ignored.
            return Equals(_domainName, other._domainName);
        }

        public override int GetHashCode() {
            if (_domainName == null) {
                return 0;
            }

            return _domainName.GetHashCode();
        }
    }
}
