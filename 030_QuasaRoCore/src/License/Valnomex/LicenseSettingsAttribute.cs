/*
 * Assembly-level attribute that tells LicenseRuntime which license file to read, which license
 * name to check and which public key resource to use. Each value falls back to a default unless a
 * constructor or property sets it. The license name has no default, so the parameterless form
 * leaves it null.
 */
#region Using directives

using System;

#endregion

namespace QuasaRo.Core.License.Valnomex {
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public sealed class LicenseSettingsAttribute : Attribute {
        /// <summary>
        /// Used when no file name is given. LicenseRuntime resolves it against the application base
        /// directory when it is not rooted.
        /// </summary>
        public const string DefaultFilename = "beldaviaLicense.config";
        /// <summary>
        /// Name of the embedded manifest resource that holds the RSA public key XML; LicenseRuntime
        /// loads this one.
        /// </summary>
        public const string DefaultPublicKeyResource = "QuasaRo.Core.License.Valnomex.publicKey.xml";

        private string _filename = DefaultFilename;

        private string _licenseName;
        private string _publicKeyResource = DefaultPublicKeyResource;

        public LicenseSettingsAttribute() { }

        /// <summary>
        /// Keeps the default file and key resource and sets only the license name.
        /// </summary>
        public LicenseSettingsAttribute(string licenseName) {
            _licenseName = licenseName;
        }

        public LicenseSettingsAttribute(string filename, string licenseName) {
            _filename = filename;
            _licenseName = licenseName;
        }

        public LicenseSettingsAttribute(string fileName, string licenseName, string publicKeyResource) {
            _filename = fileName;
            _licenseName = licenseName;
            _publicKeyResource = publicKeyResource;
        }

        public string FileName {
            get => _filename;
            set => _filename = value;
        }

        public string LicenseName {
            get => _licenseName;
            set => _licenseName = value;
        }

        public string PublicKeyResource {
            get => _publicKeyResource;
            set => _publicKeyResource = value;
        }
    }
}
