using System;
using System.IO;
using QuasaRo.Core.Configuration;

namespace QuasaRo.Core.Lib.IO
{
    /// <summary>
    /// Read-only stream of a file on a local disk. When a ShadowCopyFolder is configured (and
    /// DisableShadowCopy is off) the file is first copied there, named by the distinguisher, and
    /// the copy is read and deleted on dispose, so the original is not held open while it is read.
    /// </summary>
    public class LocalStream : FileStream
    {
        private readonly string _shadowCopy;

        private LocalStream(string path, string shadowCopy)
            : base(path, FileMode.Open, FileAccess.Read, FileShare.Read)
        {
            _shadowCopy = shadowCopy;
        }

        public static LocalStream OpenRead(string path, string distinguisher)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));

            var configuration = CoreConfigurationSection.Instance;
            var shadowCopyFolder = configuration.ShadowCopyFolder;
            if (configuration.DisableShadowCopy || string.IsNullOrWhiteSpace(shadowCopyFolder))
            {
                return new LocalStream(path, null);
            }

            Directory.CreateDirectory(shadowCopyFolder);
            var copy = System.IO.Path.Combine(shadowCopyFolder, $"{distinguisher}_{Guid.NewGuid():N}{System.IO.Path.GetExtension(path)}");
            File.Copy(path, copy);
            try
            {
                return new LocalStream(copy, copy);
            }
            catch
            {
                File.Delete(copy);
                throw;
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing && _shadowCopy != null)
            {
                File.Delete(_shadowCopy);
            }
        }
    }
}
