/*
 * Wraps a System.Version so it can be read from and written to JSON under the "version" key;
 * equality, ordering and hashing all go through the parsed Version.
 */
using Newtonsoft.Json;
using System;

namespace QuasaRo.Import.Core.Data
{
    public class IvVersion : IComparable
    {
        [JsonProperty(PropertyName = "version")]
        public string VersionString
        {
            get => Version.ToString();
            set => Version = Version.TryParse(value, out Version version) ? version : new Version("0.0.0.0");
        }

        [JsonIgnore]
        internal Version Version { get; set; }

        public override bool Equals(object obj)
		{
            var compareVersion = (IvVersion)obj;
            if (compareVersion == null)
            {
                return false;
            }

            // Compares component by component, so 1.2 and 1.2.0 count as different versions.
            return this.Version.CompareTo(compareVersion.Version) == 0;
        }

        public override int GetHashCode()
        {
            return Version.Parse(VersionString).GetHashCode();
        }

        public int CompareTo(object obj)
        {
            var compareVersion = (IvVersion)obj;
            if (compareVersion != null)
            {
                return this.Version.CompareTo(compareVersion.Version);
            }

            return 1;
        }
    }
}
