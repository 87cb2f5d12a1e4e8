using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Web;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Analysers.Data;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Configuration;

namespace QuasaRo.Core.PdfEpsPlugin
{
	enum DocumentType
	{
		PDF = 0,
		EPS = 1
	}

	public interface IExternalConverterClient
	{
		/// <summary>
		/// Set to true if present
		/// </summary>
		bool Enabled { get; }

		/// <summary>
		/// Returns the path of the rendered file. Callers check that the file exists and delete it
		/// when done.
		/// </summary>
		string ConvertToImage(string inputFile, MediaFormatOutputTypes mediaFormatOutputType);
	}

	public interface IExternalAnalyserClient
	{
		/// <summary>
		/// Set to true if present
		/// </summary>
		bool Enabled { get; }

		/// <summary>
		/// Parse the input pdf/eps-file and return the width and height from requested page or the default page
		/// </summary>
		/// <param name="filename">Eps or Pdf file</param>
		Size GetDefaultImageSize(string filename);

		IEnumerable<RawMetadata> ReadEmbeddedMetadata(string filename);
	}
	
	/// <summary>
	/// With GPL at zero, GPL is the state where no license flag is set.
	/// </summary>
	[Flags]
	public enum GhostScriptLicense
	{
		GPL=0,
		AFPL=1
	}
}
