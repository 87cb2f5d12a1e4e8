/*
 * Exposes a list of extensions and validates raw file bytes.
 */
using System.Collections.Generic;

namespace QuasaRo.Core.Lib.IO
{
    public interface IFileTypeValidator
    {
        IReadOnlyList<string> Extensions { get; }

        void Validate(byte[] fileData);
    }
}
