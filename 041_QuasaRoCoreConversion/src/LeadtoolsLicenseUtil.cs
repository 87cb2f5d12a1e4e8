/*
 * Registers the imaging library's license at runtime from license text held in code rather than
 * read from a file.
 */
using System;
using System.Text;
using Leadtools;

namespace QuasaRo.Core.Conversion
{
    /// <summary>
    /// Utilities for licensing leadtools
    /// </summary>
    public static class LeadtoolsLicenseUtil
    {
        /// <summary>
        /// Register the leadtools license
        /// </summary>
        public static void RegisterLicense()
        {
            // Builds the license file content as CRLF-separated sections, encodes it as ASCII
            // bytes and passes it to RasterSupport.SetLicense together with a developer key
            // string. Each call registers the license again.
            RasterSupport.SetLicense(
                Encoding.ASCII.GetBytes(
                    "[Info]\r\n" +
                    "Description = License file for LEADTOOLS SDK\r\n" +
                    "OEM License\r\n" +
                    "\r\n" +
                    "[Customer]\r\n" +
                    "Company = Example Company\r\n" +
                    "Application = QuasaRo\r\n" +
                    "LEADContact = licensing@leadtools.com\r\n" +
                    "UserContact = contact@company.example\r\n" +
                    "\r\n" +
                    "[Product]\r\n" +
                    "Version = 22.0\r\n" +
                    "PurchaseDate = 10/7/2021\r\n" +
                    "Product1 = IMG22\r\n" +
                    "\r\n" +
                    "[Unlocks]\r\n" +
                    "Basic\r\n" +
                    "\r\n" +
                    "[License]\r\n" +
                    "License = <doc><ver>2.0</ver><code><LICENSE_CODE_PLACEHOLDER></code></doc>\r\n"),
                "<DEVELOPER_KEY_PLACEHOLDER>");
        }
    }
}
