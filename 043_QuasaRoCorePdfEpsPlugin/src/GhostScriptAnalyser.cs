/*
 * Measures PDF, EPS and AI files for their default image size. A file is first classified by its
 * extension. For PDFs, GhostScript runs a PostScript helper script that is extracted from this
 * assembly's embedded resources into the temp directory, and its printed MediaBox is parsed. For
 * EPS, the %%BoundingBox comment is read straight from the file. One lazily created instance is
 * shared, reusing the executor from its base class and the helper-script path once it is resolved.
 */
namespace QuasaRo.Core.PdfEpsPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Text.RegularExpressions;

    using QuasaRo.Common.Lib.Reflection;
    using QuasaRo.Core.Common.Analysers.Data;
    using QuasaRo.Core.Common.Logging;

    public class GhostScriptAnalyser : GhostScriptWrapperBase, IExternalAnalyserClient
    {
        /// <summary>
        /// Lazy&lt;T&gt; builds the one shared instance on first access and, in its default mode,
        /// does so thread-safely.
        /// </summary>
        private static readonly Lazy<GhostScriptAnalyser> LazyInstance = new Lazy<GhostScriptAnalyser>(() => new GhostScriptAnalyser());

        private string _pdfSizePath;

        public static GhostScriptAnalyser Instance
        {
            get { return LazyInstance.Value; }
        }

        private string PdfSizePath
        {
            // Extracts the script on first use only; later calls reuse the cached path.
            get { return _pdfSizePath ?? (_pdfSizePath = EnsurePostScript("pdf_size.ps")); }
        }

        /// <summary>
        /// The default image size for a specific pdf/eps file
        /// </summary>
        public Size GetDefaultImageSize(string filename)
        {
            return AnalyzeFile(filename).Size;
        }

        internal PdfEpsAnalysisData AnalyzeFile(string filename)
        {
            PdfEpsAnalysisData analysisData = CreateAnalysisData(filename);
            analysisData.Size.Width = 150;
            analysisData.Size.Height = 150;
            if (analysisData.DocumentType == DocumentType.PDF)
            {
                // -dSAFER restricts what the script may do with files, and -sFile defines the
                // string File holding the PDF path for the script.
                string arguments = string.Format("-dSAFER -sFile=\"{0}\" \"{1}\"", analysisData.FileName, PdfSizePath);
                // Execute throws when the output contains "Error: ", so a failing script never
                // reaches the parser.
                string output = Executor.Execute(arguments, Path.GetDirectoryName(analysisData.FileName));

                analysisData.Size = ParseSizeFromPdfSizeOutput(output);
            }
            else
            {
                analysisData.Size = ParseSizeFromEps(analysisData.FileName);
            }

            return analysisData;
        }

        /// <summary>
        /// Only the first line starting with %%BoundingBox: is used. If it doesn't hold four
        /// integers, Empty is returned with a warning and later lines aren't scanned; a file with
        /// no such line also gives Empty.
        /// </summary>
        private Size ParseSizeFromEps(string fileName)
        {
            using (var reader = new StreamReader(File.OpenRead(fileName)))
            {
                while (!reader.EndOfStream)
                {
                    string line = reader.ReadLine();
                    if (string.IsNullOrEmpty(line) || !line.StartsWith("%%BoundingBox:"))
                        continue;

                    Match match = null;
                    try
                    {
                        match = Regex.Match(line, @"%%BoundingBox:\s*(?<x1>-*\d+)\s+(?<y1>-*\d+)\s+(?<x2>-*\d+)\s+(?<y2>-*\d+)");
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Invalid format for EPS param: %%BoundingBox.", ex);
                    }

                    if (match == null || !match.Success)
                    {
                        Log.Warn("Incorrect formatted BoundingBox '" + line + "'");
                        return Size.Empty;
                    }

                    int x1 = int.Parse(match.Groups["x1"].Value);
                    int y1 = int.Parse(match.Groups["y1"].Value);
                    int x2 = int.Parse(match.Groups["x2"].Value);
                    int y2 = int.Parse(match.Groups["y2"].Value);
                    // Width and height count both edge coordinates: "%%BoundingBox: 0 0 612 792"
                    // gives 613 by 793. Abs keeps the result positive when the corners are listed
                    // in reverse.
                    return new Size(Math.Abs(x2 - x1 + 1), Math.Abs(y2 - y1 + 1));
                }
            }

            return Size.Empty;
        }

        /// <summary>
        /// Reads the third and fourth numbers after "Page 1 MediaBox:" as width and height, accepts
        /// comma decimals, and swaps the two for a rotation of 90 or 270. For example, "Page 1
        /// MediaBox: 0 0 595.28 841.89 Rotate: 90" rounds to 595 by 842 and returns 842 by 595.
        /// Output that doesn't match gives Size.Empty.
        /// </summary>
        internal static Size ParseSizeFromPdfSizeOutput(string output)
        {
            var rx = new Regex(@"Page\s+1\s+MediaBox:\s*(?<x>[\d\.\,]+)\s*(?<y>[\d\.\,]+)\s*(?<w>[\d\.\,]+)\s*(?<h>[\d\.\,]+)\s*(?:Rotate:\s*(?<r>[\d\.\,]+))?");

            Match match = rx.Match(output);
            if (!match.Success)
                return Size.Empty;

            // Commas become dots and are parsed with a dot separator, so the result doesn't depend
            // on the current culture.
            var format = new NumberFormatInfo { NumberDecimalSeparator = "." };
            int width = (int)Math.Round(double.Parse(match.Groups["w"].Value.Replace(',', '.'), format));
            int height = (int)Math.Round(double.Parse(match.Groups["h"].Value.Replace(',', '.'), format));
            int rotation = 0;
            if (match.Groups["r"].Success)
                rotation = (int)Math.Round(double.Parse(match.Groups["r"].Value.Replace(',', '.'), format));

            bool shouldSwap = rotation == 90 || rotation == 270;
            return shouldSwap ? new Size(height, width) : new Size(width, height);
        }

        private string EnsurePostScript(string scriptName)
        {
            // Re-extracts when the script is missing or when the assembly file was created after
            // it, so an updated plugin replaces an older copy.
            var targetScript = new FileInfo(Path.Combine(Path.GetTempPath(), Path.Combine("PdfEpsConverter/PostScript", scriptName)));
            bool needsToBeExtracted = false;
            Type ownerType = GetType();
            Assembly assembly = ownerType.Assembly;
            if (targetScript.Exists)
            {
                var assemblyFile = new FileInfo(assembly.Location);
                if (assemblyFile.Exists && assemblyFile.CreationTime > targetScript.CreationTime)
                    needsToBeExtracted = true;
            }
            else
                needsToBeExtracted = true;

            if (needsToBeExtracted)
            {
                if (targetScript.Directory == null)
                    throw new PdfEpsConversionException("Cannot save PostScript file " + targetScript.FullName + ". Directory is null.");

                if (!targetScript.Directory.Exists)
                    targetScript.Directory.Create();

                // The resource name is this type's namespace plus ".PostScript." plus the script
                // name.
                ResourceUtil.SaveEmbeddedFile(assembly,
                    ownerType.Namespace + ".PostScript." + scriptName,
                    targetScript.FullName);

                // Stamping the creation time with now means later checks compare the assembly
                // against the moment of extraction.
                targetScript.CreationTime = DateTime.Now;
                // Refresh is needed because FileInfo caches Exists from its first query.
                targetScript.Refresh();
                if (!targetScript.Exists)
                    throw new PdfEpsConversionException("Cannot find extracted postscript file " + targetScript.FullName);
            }

            return targetScript.FullName;
        }

        /// <summary>
        /// Rejects null or missing files, then picks the type by extension, ignoring case: .pdf is
        /// PDF, .eps and .ai are EPS, and anything else throws NotSupportedException.
        /// </summary>
        private static PdfEpsAnalysisData CreateAnalysisData(string filename)
        {
            if (filename == null)
                throw new ArgumentNullException("filename");

            if (!new FileInfo(filename).Exists)
                throw new FileNotFoundException("Cannot find file to analyse", filename);

            var analysisData = new PdfEpsAnalysisData { FileName = filename };
            if (filename.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
                analysisData.DocumentType = DocumentType.PDF;
            else if (filename.EndsWith(".eps", StringComparison.CurrentCultureIgnoreCase) || filename.EndsWith(".ai", StringComparison.InvariantCultureIgnoreCase))
                analysisData.DocumentType = DocumentType.EPS;
            else
                throw new NotSupportedException("Only .pdf and .eps files are supported");

            return analysisData;
        }

        public IEnumerable<RawMetadata> ReadEmbeddedMetadata(string filename)
        {
            // Returns an empty list, so callers get no embedded metadata from this client.
            return new List<RawMetadata>();
        }
    }
}
