using System.IO;

namespace QuasaRo.Core.Lib.IO
{
    /// <summary>
    /// File stream opened by path, access and mode; other readers may read the file meanwhile.
    /// </summary>
    public class Win32Stream : FileStream
    {
        public Win32Stream(string path, FileAccess access, FileMode mode)
            : base(path, mode, access, access == FileAccess.Read ? FileShare.ReadWrite : FileShare.Read)
        {
        }
    }
}
