/*
 * Runs the GhostScript console executable as a child process, locating it once at construction.
 * Convert builds a rendering command line from an analysed file's point size and type, and writes
 * the image next to the input file. Execute runs caller-supplied arguments and fails on error
 * text. Both go through ExecuteInternal, which collects standard output and standard error
 * together into one string.
 */
namespace QuasaRo.Core.PdfEpsPlugin
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;

    using QuasaRo.Core.Common.Logging;

    public class GhostScriptExecutor
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(GhostScriptExecutor));

        private readonly string _exePath;

        public GhostScriptExecutor()
        {
            // _exePath keeps whatever FindGhostScriptExePath returns, including an empty string
            // when nothing is found.
            _exePath = FindGhostScriptExePath();
        }

        internal string Convert(PdfEpsAnalysisData analysisData, string format, string extension)
        {
            if (analysisData == null)
                throw new PdfEpsConversionException("Analysis data is missing!");

            // With -r72 one point is one pixel, so the analysed size in points becomes the output
            // size in pixels; FIXEDMEDIA stops the document from changing that page size.
            string paperSizeParams = string.Format("-dDEVICEWIDTHPOINTS={0} -dDEVICEHEIGHTPOINTS={1} -dFIXEDMEDIA", analysisData.Size.Width, analysisData.Size.Height);

            // An EPS requested as JPEG is rendered as PNG with alpha instead, so the caller gets a
            // .png path back.
            if (format == "jpeg" && analysisData.DocumentType == DocumentType.EPS)
            {
                format = "pngalpha";
                extension = ".png";
            }
            if (analysisData.DocumentType == DocumentType.EPS)
            {
                paperSizeParams += " -dEPSFitPage";
            }
            else if (analysisData.DocumentType == DocumentType.PDF)
            {
                if (format == "jpeg")
                {
                    paperSizeParams += " -dNOTRANSPARENCY";
                }
                // Only the first page of a PDF is rendered, scaled to fit the fixed page size.
                paperSizeParams += " -dFirstPage=1 -dLastPage=1 -dPDFFitPage";
            }

            string directoryName = Path.GetDirectoryName(analysisData.FileName);
            if (directoryName == null)
                throw new ArgumentException("Cannot parse directoryName from Filename '" + analysisData.FileName + "'");

            // Output lands in the input's directory under a random name. The input is passed by
            // file name only because the process runs in that directory.
            string resultFile = Path.Combine(directoryName,
                                                Path.GetRandomFileName() + extension);

            string arguments = " -dTextAlphaBits=4 -dGraphicsAlphaBits=4 -dSAFER -dNOPAUSE -dBATCH -q "
                                    + paperSizeParams + " -r72 -sDEVICE=" + format
                                    + " -sOutputFile=\"" + resultFile + "\""
                                    + " \"" + Path.GetFileName(analysisData.FileName) + "\"";

            string output = ExecuteInternal(arguments, directoryName);
            // Since -q silences normal messages, any output counts as a diagnostic. It is an error
            // only when no result file appeared, otherwise it is logged as a warning; empty output
            // returns the path without checking that the file exists.
            if (output.Length > 0)
            {
                if (!File.Exists(resultFile))
                {
                    throw new PdfEpsConversionException(output);
                }
                else Log.Warn("Pdf/Eps conversion issued warnings:" + Environment.NewLine + output);
            }

            return resultFile;
        }

        internal string Execute(string arguments, string workingDirectory)
        {
            if (!string.IsNullOrEmpty(arguments))
            {
                string result = ExecuteInternal(arguments, workingDirectory);

                // Any occurrence of "Error: " in the combined output fails the call, even when
                // other output was produced.
                Regex rxError = new Regex("Error: ");
                if (rxError.Match(result).Success)
                    throw new PdfEpsConversionException(result);

                return result;
            }

            throw new PdfEpsConversionException("Arguments are missing!");
        }

        /// <summary>
        /// An existing hint directory is returned as is. Otherwise the newest installation found
        /// through GhostScriptInstallation supplies the exe path, and the hint, empty by default,
        /// is returned when none is found.
        /// </summary>
        protected internal string FindGhostScriptExePath(string hintPath = "")
        {
            if (!string.IsNullOrEmpty(hintPath) && new DirectoryInfo(hintPath).Exists)
            {
                return hintPath;
            }

            string gsPath = hintPath;
            if (GhostScriptInstallation.IsGhostScriptInstalled)
            {
                GhostScriptInstallation installation = GhostScriptInstallation.GetLastInstalledVersion(GhostScriptLicense.AFPL, GhostScriptLicense.AFPL);
                if (installation != null)
                    gsPath = installation.ExePath;
            }

            return gsPath;
        }
        private string ExecuteInternal(string arguments, string workingDirectory)
        {
            var processInfo = new ProcessStartInfo(_exePath, arguments)
            {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                WorkingDirectory = workingDirectory
            };

            Log.Debug(_exePath + " " + arguments);

            var process = new Process { StartInfo = processInfo, EnableRaisingEvents = true };
            var outputBuilder = new StringBuilder();

            // Both handlers append to one builder from separate threads, hence the lock; empty
            // lines are dropped.
            process.ErrorDataReceived += (sender, args) =>
                {
                    if (!string.IsNullOrEmpty(args.Data))
                        lock (outputBuilder) outputBuilder.AppendLine(args.Data);
                };

            process.OutputDataReceived += (sender, args) =>
                {
                    if (!string.IsNullOrEmpty(args.Data))
                        lock (outputBuilder) outputBuilder.AppendLine(args.Data);
                };
            process.Start();

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Reading starts after Start, and the parameterless WaitForExit also waits for the
            // asynchronous output to drain, so the builder is complete before it is read.
            process.WaitForExit();
            process.CancelErrorRead();
            process.CancelOutputRead();

            string output = outputBuilder.ToString();
            Log.Debug(output);
            return output;
        }
    }
}
