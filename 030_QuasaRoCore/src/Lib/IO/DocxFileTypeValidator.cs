using System.IO;
using System.IO.Compression;
using System.Linq;

namespace QuasaRo.Core.Lib.IO
{
    /// <summary>
    /// Accepts a zip package that holds a Word main document part.
    /// </summary>
    public class DocxFileTypeValidator : SignatureFileTypeValidator
    {
        // "PK\x03\x04", the zip local file header
        public DocxFileTypeValidator() : base(new byte[] { 0x50, 0x4B, 0x03, 0x04 }, ".docx")
        {
        }

        public override void Validate(byte[] fileData)
        {
            base.Validate(fileData);
            try
            {
                using (var archive = new ZipArchive(new MemoryStream(fileData), ZipArchiveMode.Read))
                {
                    if (archive.Entries.Any(e => e.FullName == "word/document.xml"))
                    {
                        return;
                    }
                }
            }
            catch (InvalidDataException)
            {
            }
            throw new FileTypeValidationException("The content is not .docx");
        }
    }
}
