/*
 * Finds GhostScript installations on the machine and describes each one by version, console exe,
 * DLL and license. A path set in the appSettings key, or assigned in code, takes precedence and
 * yields a single entry or an exception. Otherwise the LocalMachine registry is scanned per
 * license in the 64-bit and 32-bit views. GetLastInstalledVersion sorts the results to pick one,
 * and IsGhostScriptInstalled only checks that the list isn't empty. The configured path is
 * resolved once and cached in static fields shared by all callers.
 */
namespace QuasaRo.Core.PdfEpsPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    using QuasaRo.Common;
    using QuasaRo.Core.Common.Logging;

    using Microsoft.Win32;

    /// <summary>
    /// Some informations about a installed GhostScript on the local machine
    /// </summary>
    public class GhostScriptInstallation
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(GhostScriptInstallation));

        /// <summary>
        /// The console application name of ghost script for win32
        /// </summary>
        private const string ConsoleAppName32 = "gswin32c.exe";

        /// <summary>
        /// The console application name of ghost script for win64
        /// </summary>
        private const string ConsoleAppName64 = "gswin64c.exe";

        /// <summary>
        /// Defines whether the path to GhostScript has already been checked in the configuration
        /// </summary>
        private static bool _ghostScriptPathChecked;
        /// <summary>
        /// Hard coded ghost script path from config file, defaults to null.
        /// Path can be absolute or relative in two forms - relative to the executing assembly or to the web application root.
        /// </summary>
        private static string _ghostScriptPath;

        private const string GhostScriptPathKey = "iv:ghostScriptPath";

        /// <summary>
        /// Hard coded ghost script path from config file, defaults to null.
        /// Path can be absolute or relative in two forms - relative to the executing assembly or to the web application root.
        /// </summary>
        public static string GhostScriptPath
        {
            get
            {
                // The config is read only on the first get; later gets return the cached result,
                // even when it is null.
                if (_ghostScriptPathChecked) return _ghostScriptPath;

                _ghostScriptPath = ExpandPath(ConfigurationManager.AppSettings[GhostScriptPathKey]);
                _ghostScriptPathChecked = true;
                return _ghostScriptPath;
            }

            set
            {
                _ghostScriptPath = ExpandPath(value);
                // Assigning null marks the path unchecked, so the next get reads the appSettings
                // value again; a non-null value stays in place.
                _ghostScriptPathChecked = _ghostScriptPath != null;
            }
        }

        /// <summary>
        /// The version
        /// </summary>
        public Version Version
        {
            get;
        }

        /// <summary>
        /// Path to exe
        /// </summary>
        public string ExePath
        {
            get;
        }

        /// <summary>
        /// Path to dll
        /// </summary>
        public string DllPath
        {
            get;
        }

        public GhostScriptLicense LicenseType
        {
            get;
        }

        /// <summary>
        /// Returns if GhostScript is installed at least in one version from any license.
        /// </summary>
        public static bool IsGhostScriptInstalled
        {
            get
            {
                // With a configured path, this throws rather than returning false when the path is
                // invalid, because the lookup rethrows.
                return GetInstalledVersions(GhostScriptLicense.AFPL).Count > 0;
            }
        }

        protected internal GhostScriptInstallation(Version version, string exePath, string dllPath, GhostScriptLicense licenseType)
        {
            Version = version;
            ExePath = exePath;
            DllPath = dllPath;
            LicenseType = licenseType;
        }

        public override string ToString()
        {
            return string.Format("License: {0}, Version: {1}, Exe: {2}, Dll: {3}", LicenseType, Version, ExePath, DllPath);
        }

        /// <summary>
        /// Looks under SOFTWARE\AFPL Ghostscript or SOFTWARE\GPL Ghostscript in the given registry
        /// view, treating each subkey name as a version and its GS_DLL value as the DLL path. Any
        /// other license value opens no key and returns an empty list.
        /// </summary>
        public static List<GhostScriptInstallation> GetInstalledVersions(GhostScriptLicense licenseType, RegistryView view)
        {
            var versions = new List<GhostScriptInstallation>();

            RegistryKey gsProductKey = null;

            RegistryKey hklmLocal = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            if (licenseType == GhostScriptLicense.AFPL)
                gsProductKey = hklmLocal.OpenSubKey(@"SOFTWARE\AFPL Ghostscript\");
            else if (licenseType == GhostScriptLicense.GPL)
                gsProductKey = hklmLocal.OpenSubKey(@"SOFTWARE\GPL Ghostscript\");

            if (gsProductKey != null)
            {
                foreach (string versionName in gsProductKey.GetSubKeyNames())
                {
                    // A failing subkey, such as one whose name isn't a version number, is logged
                    // and skipped so the others still load.
                    try
                    {
                        RegistryKey versionSubkey = gsProductKey.OpenSubKey(versionName);
                        if (versionSubkey == null)
                            continue;

                        var dllPath = versionSubkey.GetValue("GS_DLL", string.Empty) as string;
                        string dir = Path.GetDirectoryName(dllPath);
                        if (dir == null)
                            continue;

                        // The console exe sits beside the DLL: gswin64c.exe in the 64-bit view and
                        // gswin32c.exe otherwise. An entry is kept only if that file exists.
                        string exePath = Path.Combine(dir, view == RegistryView.Registry64 ? ConsoleAppName64 : ConsoleAppName32);
                        if (new FileInfo(exePath).Exists)
                            versions.Add(new GhostScriptInstallation(new System.Version(versionName), exePath, dllPath, licenseType));
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(string.Format("Failed to parse registry key {0}", gsProductKey), ex);
                    }
                }
            }

            return versions;
        }

        /// <summary>
        /// Returns the configured installation alone when a path is set. Otherwise it returns
        /// registry entries in the order AFPL 64-bit, AFPL 32-bit, GPL 64-bit, GPL 32-bit, reading
        /// the 64-bit view only on a 64-bit OS and AFPL only when its flag is set in licenseType.
        /// </summary>
        public static List<GhostScriptInstallation> GetInstalledVersions(GhostScriptLicense licenseType)
        {
            var versions = new List<GhostScriptInstallation>();
            if (!string.IsNullOrWhiteSpace(GhostScriptPath))
            {
                try
                {
                    if (!Directory.Exists(GhostScriptPath))
                    {
                        throw new QuasaRoCoreException("Cannot find configured GhostScript path " + GhostScriptPath);
                    }

                    // Prefers ghostscript.net.commandline.64.exe and falls back to gswin64c.exe;
                    // if neither exists, an exception is thrown.
                    var exeInfo = new FileInfo(Path.Combine(GhostScriptPath, "ghostscript.net.commandline.64.exe"));
                    if (!exeInfo.Exists)
                    {
                        var exe64Info = new FileInfo(Path.Combine(GhostScriptPath, ConsoleAppName64));
                        if (!exe64Info.Exists)
                        {
                            throw new QuasaRoCoreException("Missing GhostScript exe file " + exeInfo.FullName + " or " + exe64Info.FullName);
                        }
                        exeInfo = exe64Info;
                    }

                    var dllInfo = new FileInfo(Path.Combine(GhostScriptPath, "gsdll64.dll"));
                    if (!dllInfo.Exists)
                    {
                        throw new QuasaRoCoreException("Missing GhostScript dll file " + dllInfo.FullName);
                    }
                    // A configured install has no known version, so it gets Version 0.0.
                    var installation = new GhostScriptInstallation(new Version(), exeInfo.FullName, dllInfo.FullName, GhostScriptLicense.AFPL);
                    versions.Add(installation);
                    return versions;
                }
                catch (Exception ex)
                {
                    Log.Warn("Failed to setup GhostScript according to appSetting key " + GhostScriptPathKey, ex);
                    // The warning is logged and the exception rethrown, so a bad configured path
                    // never falls back to the registry.
                    throw;
                }
            }

            var licenseTypes = new List<GhostScriptLicense>();
            if ((licenseType & GhostScriptLicense.AFPL) == GhostScriptLicense.AFPL)
            {
                licenseTypes.Add(GhostScriptLicense.AFPL);
            }
            // GPL is searched whatever licenseType holds.
            licenseTypes.Add(GhostScriptLicense.GPL);

            foreach (var gsLicenseType in licenseTypes)
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    versions.AddRange(GetInstalledVersions(gsLicenseType, RegistryView.Registry64));
                }
                versions.AddRange(GetInstalledVersions(gsLicenseType, RegistryView.Registry32));
            }

            return versions;
        }

        /// <summary>
        /// Leaves null, empty and rooted paths unchanged. A leading ~ means the web application
        /// root when an HttpContext exists, else the AppDomain base directory, so "~/gs/bin"
        /// becomes "gs\bin" under that root. Any other relative path is combined with the executing
        /// assembly's directory.
        /// </summary>
        private static string ExpandPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            if (Path.IsPathRooted(path))
                return path;

            if (path.StartsWith("~"))
            {
                var filePath = path.Substring(1);
                filePath = filePath.Replace("/", @"\");
                if (filePath.StartsWith(@"\"))
                {
                    filePath = filePath.Substring(1);
                }

                string executionDirectory;
                if (System.Web.HttpContext.Current != null)
                    executionDirectory = System.Web.HttpContext.Current.Server.MapPath("~/");
                else
                    executionDirectory = AppDomain.CurrentDomain.BaseDirectory;

                if (!executionDirectory.EndsWith(@"\"))
                {
                    executionDirectory += @"\";
                }
                return Path.Combine(executionDirectory, filePath);
            }

            string directoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (directoryName == null)
                throw new QuasaRoConfigurationException("Cannot calculate absolute url for GhostScriptPath " + path + ". Please provide an absolute path instead");

            return Path.Combine(directoryName, path);
        }

        /// <summary>
        /// Returns the sole entry, or null when there are none. With several, it sorts them so
        /// 64-bit console exes come after 32-bit ones and versions rise within each group, then
        /// takes the last, so a 64-bit 9.20 beats a 32-bit 9.50.
        /// </summary>
        public static GhostScriptInstallation GetLastInstalledVersion(GhostScriptLicense licenseType, GhostScriptLicense licensePriority)
        {
            var installList = GetInstalledVersions(licenseType);
            int count = installList.Count;
            if (count == 1)
                return installList[0];

            if (count > 1)
            {
                installList.Sort((vInfo1, vInfo2) =>
                {
                    bool is64Exe = vInfo1.ExePath.Contains(ConsoleAppName64);
                    if (is64Exe != vInfo2.ExePath.Contains(ConsoleAppName64))
                        return is64Exe ? 1 : -1;

                    return vInfo1.Version.CompareTo(vInfo2.Version);
                });

                return installList.Last();
            }
            return null;
        }
    }
}
