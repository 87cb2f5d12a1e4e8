/*
 * Judges from file name and content type whether a file is allowed.
 */
namespace QuasaRo.Core.Lib.IO
{
    public interface IAllowedFileCheckHelper
    {
        bool IsAllowed(string fileName, string contentType);
    }
}
