using System.Collections.Generic;

namespace QuasaRo.Core.Lib.IO
{
    /// <summary>
    /// Accepts content that starts with the file type's signature bytes.
    /// </summary>
    public abstract class SignatureFileTypeValidator : IFileTypeValidator
    {
        private readonly byte[] _signature;

        protected SignatureFileTypeValidator(byte[] signature, params string[] extensions)
        {
            _signature = signature;
            Extensions = extensions;
        }

        public IReadOnlyList<string> Extensions { get; }

        public virtual void Validate(byte[] fileData)
        {
            if (fileData == null || fileData.Length < _signature.Length)
            {
                throw new FileTypeValidationException($"The content is not {Extensions[0]}");
            }
            for (var i = 0; i < _signature.Length; i++)
            {
                if (fileData[i] != _signature[i])
                {
                    throw new FileTypeValidationException($"The content is not {Extensions[0]}");
                }
            }
        }
    }

    public class PdfFileTypeValidator : SignatureFileTypeValidator
    {
        // "%PDF-"
        public PdfFileTypeValidator() : base(new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2D }, ".pdf")
        {
        }
    }

    public class JpegFileTypeValidator : SignatureFileTypeValidator
    {
        public JpegFileTypeValidator() : base(new byte[] { 0xFF, 0xD8, 0xFF }, ".jpg", ".jpeg")
        {
        }
    }

    public class PngFileTypeValidator : SignatureFileTypeValidator
    {
        public PngFileTypeValidator() : base(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, ".png")
        {
        }
    }
}
