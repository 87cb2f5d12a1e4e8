#region Using directives

using QuasaRo.Core.License.Valnomex.RestrictionTypes;
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

using QuasaRo.Common.License;
#endregion

namespace QuasaRo.Core.License.Valnomex {
    public static class LicenseRuntime {
        private static RSA _defaultPublicKey;

        /// <summary>
        /// Maps license name to LicenseValidation. An entry counts as a pass until its Expires
        /// time.
        /// </summary>
        private static readonly Hashtable LicenseValidations = new Hashtable();
        /// <summary>
        /// Licenses whose LicenseVersionNumber exceeds this value are rejected in
        /// ValidateLicenseData.
        /// </summary>
        private const int LicenseRuntimeVersion = 4;

        public static RSA DefaultPublicKey {
            get {
                if (_defaultPublicKey == null) {
                    // Loaded on first access and reused after that.
                    _defaultPublicKey = GetPublicKey(typeof(LicenseRuntime).Assembly, LicenseSettingsAttribute.DefaultPublicKeyResource);
                }

                return _defaultPublicKey;
            }
            internal set => _defaultPublicKey = value;
        }

        public static bool LicenseFileExists {
            get {
                var fileName = LicenseSettingsAttribute.DefaultFilename;

                // Relative names resolve against the application base directory, the same way
                // GetLicenseData resolves them.
                if (!Path.IsPathRooted(fileName)) {
                    fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                }

                var fi = new FileInfo(fileName);
                return fi.Exists;
            }
        }

        public static void ValidateLicense(string licenseName) {
            var validation = LicenseValidation.Empty;
            // A null name skips the cache lookup, because the real name is only known after the
            // attribute has been read.
            if (licenseName != null && LicenseValidations[licenseName] != null) {
                validation = (LicenseValidation)LicenseValidations[licenseName];
            }

            // Cached passes short-circuit until they expire, one hour after the last successful
            // check.
            if (validation != LicenseValidation.Empty && validation.Expires >= DateTime.Now) {
                //license is valid
                return;
            }

            // The settings come from the assembly that called this method, not from this library.
            var licenseAttribute = GetLicenseSettingsAttribute(Assembly.GetCallingAssembly());

            if (licenseName == null) {
                licenseName = licenseAttribute.LicenseName;
            }

            var license = GetLicenseData(licenseAttribute.FileName, licenseName);
            if (license == null) {
                throw new LicenseException($"No license found for {licenseName} in {licenseAttribute.FileName}");
            }
            ValidateLicenseData(license);

            //the license was valid
            LicenseValidations[licenseName] = new LicenseValidation(licenseName);

        }

        public static void ValidateLicenseData(LicenseData license) {
            if (license == null) {
                throw new ArgumentNullException(nameof(license));
            }

            // The key is read fresh from this assembly's default resource on every call rather
            // than taken from DefaultPublicKey.
            var publicKey = GetPublicKey(typeof(LicenseRuntime).Assembly, LicenseSettingsAttribute.DefaultPublicKeyResource);

            // Example: a license whose version is 5 fails here against runtime 4. A
            // DemoRestriction, which requires version 3, passes.
            if (license.LicenseVersionNumber > LicenseRuntimeVersion) {
                throw new LicenseException($"License for {license.Name} is only valid for LicenseRuntime v{license.LicenseVersionNumber}.0 or newer. (This application has LicenseRuntime v{LicenseRuntimeVersion}.0) Please update your {license.Name} software to the latest version.");
            }

            license.Validate(publicKey);
        }

        public static LicenseData GetLicenseData(string licenseName) {
            if (licenseName == null) {
                throw new ArgumentNullException(nameof(licenseName));
            }

            return GetLicenseData(LicenseSettingsAttribute.DefaultFilename, licenseName);
        }
        private static RSA GetPublicKey(Assembly assembly, string publicKeyResource) {
            string data;

            if (publicKeyResource.StartsWith("file://")) {
                var sr = new StreamReader(new FileStream(publicKeyResource.Substring(7), FileMode.Open));
                data = sr.ReadToEnd();
                sr.Close();
            } else {
                if (assembly == null) {
                    throw new ArgumentNullException(nameof(assembly));
                }

                try {
                    var s = assembly.GetManifestResourceStream(publicKeyResource);

                    if (s == null) {
                        // Thrown inside the try so the catch below wraps it in a LicenseException
                        // with the assembly and resource name.
                        throw new ApplicationException($"Cannot find embedded publicKeyResource '{publicKeyResource}' in assembly {assembly.FullName}");
                    }
                    var sr = new StreamReader(s, true);
                    data = sr.ReadToEnd();
                    sr.Close();
                } catch (Exception exc) {
                    throw new LicenseException($"Cannot get publicKey resource from assembly\nAssembly:{assembly.FullName}\npublicKeyResource:{publicKeyResource}\n", exc);
                }
            }

            // The machine key store is used instead of the user profile store, and the key text is
            // then parsed as RSA key XML.
            var rsa = new RSACryptoServiceProvider(new CspParameters {
                Flags = CspProviderFlags.UseMachineKeyStore
            });
            rsa.FromXmlString(data);
            return rsa;
        }

        private static LicenseSettingsAttribute GetLicenseSettingsAttribute(Assembly assembly) {
            if (assembly == null) {
                return null;
            }

            var customAttributes = assembly.GetCustomAttributes(typeof(LicenseSettingsAttribute), false) as LicenseSettingsAttribute[];

            // The attribute is required and must occur exactly once; both cases are reported as
            // LicenseException.
            if (customAttributes == null || customAttributes.Length == 0) {
                throw new LicenseException("The assembly is missing license information. Use the LicenseSettingsAttribute to define these.\nAssembly:" + assembly.FullName + "\n");
            }

            if (customAttributes.Length != 1) {
                throw new LicenseException("The assembly must have exactly one LicenseSettingsAttribute, this has " + customAttributes.Length + ".\nAssembly:" + assembly.FullName + "\n");
            }

            return customAttributes[0];
        }

        internal static LicenseData GetLicenseData(string licenseFileName, string licenseName) {
            if (licenseFileName == null) {
                throw new ArgumentNullException(nameof(licenseFileName));
            }
            if (licenseName == null) {
                throw new ArgumentNullException(nameof(licenseName));
            }

            if (!Path.IsPathRooted(licenseFileName)) {
                licenseFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, licenseFileName);
            }

            var fi = new FileInfo(licenseFileName);
            if (!fi.Exists) {
                throw new LicenseException("License file {0} for {1} is missing", licenseFileName, licenseName);
            }

            LicenseFile licenseFile;
            try {
                licenseFile = LicenseFile.GetFromXmlFile(fi.FullName);
            } catch (Exception exc) {
                // Any read or parse error is wrapped so callers only ever see LicenseException,
                // with the original message and stack trace included.
                throw new LicenseException($"Error reading licenseFile {licenseFileName} for {licenseName}{Environment.NewLine}{exc.Message}{Environment.NewLine}{exc.StackTrace}", exc);
            }

            // Null when the file has no entry with this name.
            return licenseFile[licenseName];
        }
    }
}
