/*
 * Conversion failure from the GhostScript PDF/EPS code, built from a message only.
 */
namespace QuasaRo.Core.PdfEpsPlugin
{
    using QuasaRo.Core.Conversion;

    public class PdfEpsConversionException : QuasaRoConversionException
    {
        public PdfEpsConversionException(string message) : base(message)
        {
        }
    }
}
