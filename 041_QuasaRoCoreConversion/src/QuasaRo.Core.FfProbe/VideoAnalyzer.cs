using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using QuasaRo.Core.FfProbe.Model;

namespace QuasaRo.Core.FfProbe
{
    /// <summary>Runs ffprobe on a file and reads its JSON description of the streams and the container.</summary>
    public class VideoAnalyzer
    {
        private readonly string _ffProbePath;
        private readonly int _timeoutMilliseconds;

        public VideoAnalyzer(string ffProbePath, int timeoutMilliseconds)
        {
            _ffProbePath = ffProbePath ?? throw new ArgumentNullException(nameof(ffProbePath));
            _timeoutMilliseconds = timeoutMilliseconds;
        }

        public VideoInfoResponse GetVideoInfo(string path)
        {
            var startInfo = new ProcessStartInfo(_ffProbePath, "-v error -print_format json -show_streams -show_format \"" + path + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (var process = Process.Start(startInfo))
            {
                var error = new StringBuilder();
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) error.AppendLine(e.Data); };
                process.BeginErrorReadLine();
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(_timeoutMilliseconds))
                {
                    try { process.Kill(); } catch (InvalidOperationException) { }
                    return new VideoInfoResponse { ErrorMessage = $"ffprobe did not finish within {_timeoutMilliseconds} ms" };
                }
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    return new VideoInfoResponse { ErrorMessage = $"ffprobe exited with code {process.ExitCode}: {error.ToString().Trim()}" };
                }
                return new VideoInfoResponse { Successful = true, Result = JsonConvert.DeserializeObject<VideoInfo>(output.Result) };
            }
        }

        /// <summary>ffprobe needs to seek (an MP4's index may sit at the end), so the stream goes to a temporary file.</summary>
        public VideoInfoResponse GetVideoInfo(System.IO.Stream stream)
        {
            var path = Path.GetTempFileName();
            try
            {
                using (var file = File.Create(path))
                {
                    stream.CopyTo(file);
                }
                return GetVideoInfo(path);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
