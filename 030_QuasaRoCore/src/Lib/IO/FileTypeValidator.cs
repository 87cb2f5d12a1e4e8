using System;
using System.IO;
using System.Linq;

namespace QuasaRo.Core.Lib.IO
{
    /// <summary>
    /// Accepts a file when one of its validators accepts the content. The validator of the file's
    /// own extension is tried first; when another one accepts, the name gets that validator's
    /// first extension.
    /// </summary>
    public class FileTypeValidator
    {
        private readonly IFileTypeValidator[] _validators;

        public FileTypeValidator(params IFileTypeValidator[] validators)
        {
            _validators = validators ?? new IFileTypeValidator[0];
        }

        /// <summary>
        /// Returns the file name to use; throws FileTypeValidationException when no validator
        /// accepts the content.
        /// </summary>
        public string ValidateFile(string fileName, byte[] fileData)
        {
            var extension = Path.GetExtension(fileName ?? string.Empty);
            var ordered = _validators
                .OrderBy(v => v.Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase) ? 0 : 1);
            foreach (var validator in ordered)
            {
                try
                {
                    validator.Validate(fileData);
                }
                catch (FileTypeValidationException)
                {
                    continue;
                }

                if (validator.Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase) || validator.Extensions.Count == 0)
                {
                    return fileName;
                }
                return Path.ChangeExtension(fileName, validator.Extensions[0]);
            }

            throw new FileTypeValidationException($"The content of the file {fileName} is not of an allowed type");
        }
    }
}
