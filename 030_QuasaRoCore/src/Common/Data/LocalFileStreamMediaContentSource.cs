/*
 * File source that reads a whole file through LocalStream using a distinguisher, instead of the
 * base class's partial file stream.
 */
using System;
using System.IO;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Lib.IO;

namespace QuasaRo.Core.Common.Data
{
    public class LocalFileStreamMediaContentSource : FileStreamMediaContentSource
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LocalFileStreamMediaContentSource));

        private readonly string _distinguisher;

        public override Stream GetStream()
        {
            Log.Info($"Reading the file '{Path}' with distinguisher '{_distinguisher}'.");
            // Only the path and distinguisher are passed, so the base's Offset and Length (the
            // whole file by default) are not applied to this stream.
            return LocalStream.OpenRead(Path, _distinguisher);
        }

        public LocalFileStreamMediaContentSource(string path, string distinguisher) : base(path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            _distinguisher = distinguisher;
        }
    }
}
