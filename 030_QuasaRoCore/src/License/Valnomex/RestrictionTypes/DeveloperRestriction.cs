/*
 * Marks a license as a developer license. It always passes validation and is only detected through
 * LicenseData.IsDeveloperLicense. It forces the license version to at least 2.
 */
namespace QuasaRo.Core.License.Valnomex.RestrictionTypes {
    public class DeveloperRestriction : Restriction {

        public override string Description => "License is only valid for developing purposes";

        /// <summary>
        /// Adds "DeveloperRestriction:Yes" to the signed text.
        /// </summary>
        public override string SignData => GetType().Name + ":Yes";

        public override int RequiredLicenseVersion => 2;

        protected override void InternalValidate() { }

        public override bool Equals(object obj) {
            // Any two instances are equal, so the hash code is the constant 0.
            if (this == obj) {
                return true;
            }

            if (!(obj is DeveloperRestriction)) {
                return false;
            }

            return true;
        }

        public override int GetHashCode() {
            return 0;
        }
    }
}
