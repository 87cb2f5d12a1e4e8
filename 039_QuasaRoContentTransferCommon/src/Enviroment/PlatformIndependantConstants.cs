/*
 * Works out the directory separator from the PATH environment variable on the first read and
 * caches it in _dirSepChar.
 */
using System;

namespace QuasaRo.ContentTransfer.Common.Enviroment
{
    public static class PlatformIndependantConstants
    {
        private static char? _dirSepChar = null;

        public static char DirectorySeparatorChar
        {
            get
            {
                if (_dirSepChar == null)
                {
                    _dirSepChar = '\\';
                    string path = Environment.GetEnvironmentVariable("PATH");
                    // fail the slash test
                    if (!string.IsNullOrEmpty(path) && !path.Contains(@":\"))
                    {
                        _dirSepChar = '/';
                    }
                }
                return (char)_dirSepChar;
            }
        }
    }
}
