/*
 * Base class for a single license condition. Validate runs the optional Setup step once, then
 * InternalValidate on every call. ValidationException passes through as is; any other failure is
 * logged and wrapped in a LicenseException. Subclasses also provide the text that is added to the
 * license's signed data and the minimum license version they need.
 */
using System;
using System.Xml.Serialization;

using QuasaRo.Core.Common.Logging;

using QuasaRo.Common.License;
namespace QuasaRo.Core.License.Valnomex {

    public abstract class Restriction {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Restriction));

        /// <summary>
        /// Set once Setup succeeds. If Setup throws, it stays false and the next Validate call
        /// retries Setup.
        /// </summary>
        private bool _isSetup;

        [XmlIgnore]
        protected bool IsValid = false;

        public abstract string Description {
            get;
        }

        [XmlIgnore]
        public abstract string SignData {
            get;
        }

        /// <summary>
        /// LicenseData raises its version to the highest value returned here.
        /// </summary>
        public abstract int RequiredLicenseVersion {
            get;
        }

        [XmlIgnore]
        protected bool IsSetup => _isSetup;

        protected virtual void Setup() {
            _isSetup = true;
        }

        public void Validate() {
            try {
                if (!IsSetup) {
                    Setup();
                    _isSetup = true;
                }

                InternalValidate();

            } catch (ValidationException exc) {
                Log.Error("Error validating license restriction " + Description, exc);
                throw;
            } catch (Exception exc) {
                var msg = "Error validating license restriction setup " + Description;
                Log.Error(msg, exc);
                // Any other failure, from Setup or elsewhere, becomes a LicenseException with the
                // description and the inner message.
                throw new LicenseException(msg + Environment.NewLine + exc.Message, exc);
            }
        }

        protected abstract void InternalValidate();
    }
}
