/*
 * Turns a PDF or EPS file into an image file through GhostScript. The shared analyser first
 * measures and classifies the input, then the requested output type is mapped to a GhostScript
 * device and extension. The base class's executor renders the file and returns the new file's
 * path. One lazily created instance is shared.
 */
using System;
using System.Text;

using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Core.Common.Analysers.Data;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.Core.PdfEpsPlugin
{
    public class GhostScriptWrapper : GhostScriptWrapperBase, IExternalConverterClient
    {
        private static readonly Lazy<GhostScriptWrapper> LazyInstance = new Lazy<GhostScriptWrapper>(() => new GhostScriptWrapper());

        public static GhostScriptWrapper Instance
        {
            get { return LazyInstance.Value; }
        }

        public string ConvertToImage(string inputFile, MediaFormatOutputTypes mediaFormatOutputType)
        {
            var analysisData = GhostScriptAnalyser.Instance.AnalyzeFile(inputFile);
            string format;
            string extension;
            // Jpeg maps to the jpeg device, the PNG-based types to pngalpha and Tiff to tiff32nc;
            // any other type throws. An EPS input requested as Jpeg still comes back as PNG,
            // because the executor switches it.
            switch (mediaFormatOutputType)
            {
                case MediaFormatOutputTypes.Jpeg:
                    format = "jpeg";
                    extension = ".jpeg";
                    break;
                case MediaFormatOutputTypes.Png:
                case MediaFormatOutputTypes.TempPng:
                // WebSafe (JPEG or GIF by transparency) is chosen by the image converter from the PNG with alpha.
                case MediaFormatOutputTypes.WebSafe:
                case MediaFormatOutputTypes.DropQuality:
                case MediaFormatOutputTypes.DropQualityCmyk:
                    format = "pngalpha";
                    extension = ".png";
                    break;
                case MediaFormatOutputTypes.Tiff:
                    format = "tiff32nc";
                    extension = ".tiff";
                    break;
                default:
                    throw new PdfEpsConversionException("Cannot convert to media format output type " + mediaFormatOutputType);
            }

            return Executor.Convert(analysisData, format, extension);
        }
    }
}
