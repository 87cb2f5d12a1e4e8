namespace QuasaRo.Core.PdfEpsPlugin
{
    using System.Drawing;

    /// <summary>
    /// Some information about the analysed Pdf/Eps file
    /// </summary>
    internal class PdfEpsAnalysisData
    {
        /// <summary>
        /// NumberPages is never set by the analyser.
        /// </summary>
        public int NumberPages;
        public string FileName;
        public Size Size;
        public DocumentType DocumentType;
    }
}
