/*
 * Exposes a byte range of a file on disk as media content. Both constructors validate the file,
 * record its full size as TotalLength, check the offset, and clamp the requested length into the
 * rest of the file; a zero or negative length means everything from the offset onward. GetStream
 * opens a new read-only handle on each call and bounds it to that range, and Dispose drops the
 * file reference.
 */
using System;
using System.IO;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Lib.IO;

namespace QuasaRo.Core.Common.Data
{
    public class FileStreamMediaContentSource : MediaContentSource
    {
        private FileInfo _file;
        private static readonly ILog Log = LogManager.GetLogger(typeof(FileStreamMediaContentSource));

        public string Path => _file.FullName;

        public override long Length { get; }

        public FileStreamMediaContentSource(string path, long offset = 0, long length = 0)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The supplied file does not exist", path);
            }
            _file = new FileInfo(path);
            // TotalLength is set before the offset check because the check and the clamping below
            // both depend on it.
            TotalLength = _file.Length;

            // This overload accepts an offset equal to TotalLength, which yields a Length of 0.
            if (offset < 0 || offset > TotalLength)
            {
                throw new ArgumentOutOfRangeException("offset", $"Offset {offset} must be from 0 to {(TotalLength - 1)}");
            }
            Offset = offset;
            // Example: for a 100-byte file at offset 30, a length of -5 or 0 becomes 70, a length
            // of 200 is cut to 70, and a length of 40 stays 40.
            if (length < 0)
            {
                length = 0;
            }
            if (length > TotalLength - Offset)
            {
                length = TotalLength - Offset;
            }
            if (length == 0)
            {
                length = TotalLength - offset;
            }
            Length = length;
        }

        public FileStreamMediaContentSource(FileInfo file, long offset = 0, long length = 0)
        {
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }
            if (!file.Exists)
            {
                throw new ArgumentException("The supplied file does not exist", "file");
            }
            _file = file;
            TotalLength = _file.Length;

            // Here the offset must be below TotalLength, so an empty file always throws.
            if (offset < 0 || offset >= TotalLength)
            {
                throw new ArgumentOutOfRangeException("offset", $"Offset must be from 0 to {(TotalLength - 1)}");
            }
            Offset = offset;
            if (length < 0)
            {
                length = 0;
            }
            if (length > TotalLength - Offset)
            {
                length = TotalLength - Offset;
            }
            if (length == 0)
            {
                length = TotalLength - offset;
            }
            Length = length;
        }

        public override Stream GetStream()
        {
            Log.Debug("Retrieved stream for file " + _file.FullName);
            // Each call opens its own handle with read sharing, and the caller owns and must
            // dispose the returned stream.
            return new PartialStream(_file.Open(FileMode.Open, FileAccess.Read, FileShare.Read), Offset, Length);
        }

        protected override void Dispose(bool disposing)
        {
            if (Disposed)
            {
                return;
            }
            Log.Debug("Disposing file stream media content for file " + _file.FullName);
            if (disposing)
            {
                _file = null;
            }
            base.Dispose(disposing);
        }
    }
}
