using System;
using System.Configuration;
using System.IO;
using System.Net;

namespace QuasaRo.Core.FfProbe
{
    /// <summary>Fetches the ffprobe executable when it is not at its configured path.</summary>
    public static class FileDownloader
    {
        /// <summary>appSettings key of the address the executable is downloaded from.</summary>
        public const string DownloadUrlSetting = "iv:ffProbeDownloadUrl";

        public static void DownloadFfProbeIfNeeded(string ffProbePath)
        {
            if (File.Exists(ffProbePath))
            {
                return;
            }
            var url = ConfigurationManager.AppSettings[DownloadUrlSetting];
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new InvalidOperationException($"ffprobe is missing at '{ffProbePath}' and no download address is configured ({DownloadUrlSetting})");
            }
            var directory = Path.GetDirectoryName(Path.GetFullPath(ffProbePath));
            Directory.CreateDirectory(directory);
            var temporary = ffProbePath + ".download";
            using (var client = new WebClient())
            {
                client.DownloadFile(url, temporary);
            }
            File.Move(temporary, ffProbePath);
        }
    }
}
