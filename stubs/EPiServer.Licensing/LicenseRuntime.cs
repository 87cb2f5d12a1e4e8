// Stand-in for the EPiServer.Licensing assembly (the CMS licence runtime), which no registry serves.
// It reads no licence: it cannot check a licence's signature, so it reports the licence file as missing
// when there is none and refuses any file that is there.
using System;
using System.Collections.Generic;
using System.IO;

namespace EPiServer.Licensing
{
    public static class LicenseRuntime
    {
        /// <summary>
        /// The licence file the runtime looks for, in the application's base directory.
        /// </summary>
        public const string LicenseFileName = "License.config";

        public static LicenseData LoadLicense()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LicenseFileName);
            if (!File.Exists(path))
            {
                throw new LicenseException($"The license file {path} does not exist");
            }
            throw new LicenseException($"The license file {path} cannot be verified by this runtime");
        }

        public static void ValidateLicense()
        {
            LoadLicense();
        }
    }

    public class LicenseException : Exception
    {
        public LicenseException(string message) : base(message)
        {
        }
    }

    public class LicenseData
    {
        public string LicenseNumber { get; set; }

        public IList<Restriction> Restrictions { get; } = new List<Restriction>();
    }

    public class Restriction
    {
        public IList<RestrictionEntry> Entries { get; } = new List<RestrictionEntry>();
    }

    public abstract class RestrictionEntry
    {
        public abstract ValidationResult Validate();
    }

    public class ValidationResult
    {
        public ValidationResult(bool isValid, params string[] messages)
        {
            IsValid = isValid;
            Messages = messages;
        }

        public bool IsValid { get; }

        public IList<string> Messages { get; }
    }
}
