/*
 * Cache entry recording that a license passed validation, together with the time until which that
 * result is trusted. Equality and hashing use only the license name, so Empty, whose name is null,
 * equals any entry with a null name, regardless of expiry.
 */
#region Using directives

using System;

#endregion

namespace QuasaRo.Core.License.Valnomex {
    public struct LicenseValidation {
        /// <summary>
        /// One hour; each new entry expires this long after it is created.
        /// </summary>
        private static readonly TimeSpan IntervalBetweenLicenseChecks = new TimeSpan(1, 0, 0);

        public static readonly LicenseValidation Empty = new LicenseValidation(null);

        public DateTime Expires;
        public string LicenseName;

        public LicenseValidation(string licenseName) {
            LicenseName = licenseName;
            // Expiry is taken from local time when the entry is built, and ValidateLicense
            // compares it against DateTime.Now.
            Expires = DateTime.Now.Add(IntervalBetweenLicenseChecks);
        }

        public override int GetHashCode() {
            if (LicenseName == null) {
                return 0;
            }

            return LicenseName.GetHashCode();
        }

        /// <summary>
        /// Compares names only; Expires is ignored.
        /// </summary>
        public static bool operator ==(LicenseValidation a, LicenseValidation b) => a.LicenseName == b.LicenseName;

        public static bool operator !=(LicenseValidation a, LicenseValidation b) {
            return !(a == b);
        }

        public override bool Equals(object a) {
            return (a is LicenseValidation) && (this == (LicenseValidation)a);
        }
    }
}
