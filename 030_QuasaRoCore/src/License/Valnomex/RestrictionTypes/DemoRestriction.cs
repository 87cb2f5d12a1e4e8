/*
 * Marks a license as a demo license. It always passes validation and is only detected through
 * LicenseData.IsDemoLicense. It forces the license version to at least 3.
 */
namespace QuasaRo.Core.License.Valnomex.RestrictionTypes {
    public class DemoRestriction : Restriction {

        public override string Description => "License is only valid for demo purposes";

        /// <summary>
        /// Adds "DemoRestriction:Yes" to the signed text; the type name is part of it.
        /// </summary>
        public override string SignData => GetType().Name + ":Yes";

        public override int RequiredLicenseVersion => 3;

        protected override void InternalValidate() { }

        public override bool Equals(object obj) {
            // Any two DemoRestriction instances are equal, and a constant hash code keeps that
            // consistent.
            if (this == obj) {
                return true;
            }

            if (!(obj is DemoRestriction)) {
                return false;
            }

            return true;
        }

        public override int GetHashCode() {
            return 0;
        }
    }
}
