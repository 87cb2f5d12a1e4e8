/*
 * Holds one license: its name, id, version, metadata and restriction list, all read from and
 * written to XML. It also builds the text that gets signed. SignData joins the scalar fields, the
 * metadata pairs and each restriction's own SignData into one string. That string is hashed with
 * SHA-1, and the hash is signed or verified with an RSA key using PKCS#1. Validate checks the
 * signature first and only then runs every restriction. If a field or restriction changes after
 * GenerateSignature, the stored SignHash no longer verifies.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

using QuasaRo.Core.License.Valnomex.RestrictionTypes;
using QuasaRo.Core.License.Util;

using QuasaRo.Common.License;
namespace QuasaRo.Core.License.Valnomex {
    public class LicenseData {

        [XmlAttribute("name")]
        public string Name;

        [XmlAttribute("licenseId")]
        public int LicenseId = -1;

        /// <summary>
        /// Starts at 1, and the LicenseVersionNumber getter raises it to the highest version any
        /// restriction requires.
        /// </summary>
        private int _licenseVersionNumber = 1;
        private RestrictionList _restrictions = new RestrictionList();
        private XMLSerializableDictionary _metaData;

        private static XmlSerializer _serializer;
        /// <summary>
        /// Base64 form of the RSA signature over SignDataHash, set by GenerateSignature and decoded
        /// again by ValidateSignature.
        /// </summary>
        public string SignHash;

        public LicenseData() { }

        /// <summary>
        /// Built once and shared, because the restriction subtypes can only be mapped to element
        /// names through RestrictionList's overrides.
        /// </summary>
        private static XmlSerializer Serializer => _serializer ?? (_serializer = new XmlSerializer(typeof(LicenseData), RestrictionList.XmlAttributeOverrides));

        [XmlAttribute("licenseVersionNumber")]
        public int LicenseVersionNumber {
            get {
                // The raised value is stored back into the field, so it never drops later, even
                // after a restriction is removed. For example, with a DemoRestriction (version 3)
                // the getter returns 3, and both the signed text and the serialized attribute
                // carry 3.
                for (var i = 0; i < Restrictions.Count; i++) {
                    var restriction = Restrictions[i];
                    _licenseVersionNumber = Math.Max(_licenseVersionNumber, restriction.RequiredLicenseVersion);
                }

                return _licenseVersionNumber;
            }
            set => _licenseVersionNumber = value;
        }

        public XMLSerializableDictionary MetaData => _metaData ?? (_metaData = new XMLSerializableDictionary());

        public RestrictionList Restrictions {
            get => _restrictions;
            set => _restrictions = value;
        }

        public byte[] SignDataHash {
            get {
                // The signature covers this SHA-1 hash of the UTF-8 bytes of SignData, not the raw
                // string.
                var s = new SHA1Managed();
                var data = Encoding.UTF8.GetBytes(SignData);

                return s.ComputeHash(data);
            }
        }

        private string SignData {
            get {
                // Example: Name "App", LicenseId 7 and one DemoRestriction give
                // "App&7&&3&DemoRestriction:Yes&". The order of metadata and restrictions changes
                // the hash.
                var ret = Name;

                if (LicenseId > 0) {
                    ret += "&" + LicenseId + "&";
                }
                if (LicenseVersionNumber > 1) {
                    ret += "&" + LicenseVersionNumber + "&";
                }
                for (var i = 0; i < MetaData.Count; i++) {
                    var item = MetaData[i];
                    ret += item.Key + "=" + item.Value + "&";
                }
                for (var i = 0; i < Restrictions.Count; i++) {
                    var restriction = Restrictions[i];
                    ret += restriction.SignData + "&";
                }

                return ret;
            }
        }

        public bool IsDeveloperLicense {
            get {
                for (var i = 0; i < Restrictions.Count; i++) {
                    if (Restrictions[i] is DeveloperRestriction) {
                        return true;
                    }
                }

                return false;
            }
        }

        public bool IsDemoLicense {
            get {
                for (var i = 0; i < Restrictions.Count; i++) {
                    if (Restrictions[i] is DemoRestriction) {
                        return true;
                    }
                }

                return false;
            }
        }

        public DateTime? ValidTo {
            get {
                for (var i = 0; i < Restrictions.Count; i++) {
                    // The first ValidToRestriction in list order wins; null means there is no end
                    // date.
                    if (Restrictions[i] is ValidToRestriction ret) {
                        return ret.ValidTo;
                    }
                }

                return null;
            }
        }

        public void Validate(RSA publicKey) {
            try {
                // The signature is checked before any restriction runs, so restriction checks
                // never see tampered data.
                ValidateSignature(publicKey);
                for (var i = 0; i < Restrictions.Count; i++) {
                    Restrictions[i].Validate();
                }
            } catch (SignatureNotValidException) {
                throw;
            } catch (LicenseException exc) {
                // Other license errors, including ValidationException from a restriction, are
                // rethrown as a plain LicenseException prefixed with the license name.
                throw new LicenseException($"Error validating license for {Name}. {exc.Message}");
            }

        }

        public void ValidateSignature(RSA publicKey) {
            // The SHA-1 hash algorithm must match the one in GenerateSignature, or correct
            // signatures fail to verify.
            var f = new RSAPKCS1SignatureDeformatter(publicKey);
            f.SetHashAlgorithm("SHA1");

            var sig = Convert.FromBase64String(SignHash);
            var hash = SignDataHash;

            if (!f.VerifySignature(hash, sig)) {
                throw new SignatureNotValidException($"The signature of the license for {Name} is not valid");
            }
        }

        public void GenerateSignature(RSA key) {
            var f = new RSAPKCS1SignatureFormatter(key);
            f.SetHashAlgorithm("SHA1");

            var hash = SignDataHash;

            // Needs a key that contains the private part; the result replaces SignHash.
            var signedHash = f.CreateSignature(hash);
            SignHash = Convert.ToBase64String(signedHash);
        }

        public string SaveToXmlString() {
            var stringWriter = new StringWriter();
            XmlWriter xmlWriter = new XmlTextWriter(stringWriter);
            Serializer.Serialize(xmlWriter, this);
            xmlWriter.Close();
            return stringWriter.ToString();
        }

        public static LicenseData LoadFromXml(string xml) {
            XmlReader xmlReader = new XmlTextReader(new StringReader(xml));
            var ld = (LicenseData)Serializer.Deserialize(xmlReader);
            xmlReader.Close();
            return ld;
        }
    }
}
