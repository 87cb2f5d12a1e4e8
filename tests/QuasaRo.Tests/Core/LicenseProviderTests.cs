using System;
using System.IO;
using QuasaRo.Core.License;
using QuasaRo.Core.License.Valnomex;
using Xunit;

namespace QuasaRo.Tests.Core
{
    public class LicenseProviderTests
    {
        [Fact]
        public void WithoutALicenceFile_NoProviderGivesALicence()
        {
            Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LicenseSettingsAttribute.DefaultFilename)));

            Assert.Null(new ValnomexLicenseProvider().GetLicense());
            Assert.Null(new EpiserverLicenseProvider().GetLicense());
            Assert.Null(new ValnomexQuasaRo3LicenseProvider().GetLicense());
        }

        [Fact]
        public void LicenceData_IsRefusedWithoutThePublicKey()
        {
            var data = new LicenseData { Name = "QuasaRo Standalone" };

            Assert.Throws<QuasaRo.Common.License.LicenseException>(() => LicenseRuntime.ValidateLicenseData(data));
        }
    }
}
