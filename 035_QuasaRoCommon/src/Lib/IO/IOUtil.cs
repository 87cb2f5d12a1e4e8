using System;
using System.IO;
using System.Text;
using System.Web;

namespace QuasaRo.Common.Lib.IO
{
    public static class IOUtil
    {
        private const int BufferSize = 81920;

        /// <summary>
        /// What one CopyStream call did: bytes copied, and whether the source was read to its end.
        /// </summary>
        public class CopyStreamStats
        {
            public long BytesCopied { get; internal set; }

            /// <summary>
            /// The source length when the source stream knows it, else null.
            /// </summary>
            public long? ExpectedLength { get; internal set; }

            /// <summary>
            /// True when the source was read to its end and, where its length is known, every
            /// byte was copied.
            /// </summary>
            public bool Completed { get; internal set; }

            public override string ToString()
            {
                return $"Copied {BytesCopied} of {(ExpectedLength.HasValue ? ExpectedLength.Value.ToString() : "unknown")} bytes, completed: {Completed}";
            }
        }

        public static void CopyStream(Stream input, Stream output)
        {
            CopyStream(input, output, null);
        }

        /// <summary>
        /// Copies input from its current position to its end into output.
        /// </summary>
        public static void CopyStream(Stream input, Stream output, CopyStreamStats stats)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (output == null) throw new ArgumentNullException(nameof(output));

            long? expected = null;
            if (input.CanSeek)
                expected = input.Length - input.Position;
            if (stats != null)
            {
                stats.ExpectedLength = expected;
                stats.Completed = false;
            }

            var buffer = new byte[BufferSize];
            long total = 0;
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
                total += read;
                if (stats != null)
                    stats.BytesCopied = total;
            }

            if (stats != null)
                stats.Completed = !expected.HasValue || expected.Value == total;
        }

        /// <summary>
        /// Reads the stream from its current position to its end and closes it.
        /// </summary>
        public static byte[] ReadStream(Stream input)
        {
            using (input)
            using (var ms = new MemoryStream())
            {
                CopyStream(input, ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The MIME type for a file name or extension (".xml", "a.jpg"), or
        /// application/octet-stream when unknown.
        /// </summary>
        public static string GetContentType(string fileNameOrExtension)
        {
            if (string.IsNullOrEmpty(fileNameOrExtension))
                return "application/octet-stream";
            var name = fileNameOrExtension.StartsWith(".") ? "file" + fileNameOrExtension : fileNameOrExtension;
            return MimeMapping.GetMimeMapping(name);
        }

        /// <summary>
        /// The full path of folder; a relative path is taken from the application's base
        /// directory. With ensureExists the folder is created when missing.
        /// </summary>
        public static string GetFolderPath(string folder, bool ensureExists)
        {
            if (string.IsNullOrEmpty(folder))
                throw new ArgumentNullException(nameof(folder));
            var path = Path.IsPathRooted(folder) ? folder : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
            path = Path.GetFullPath(path);
            if (ensureExists && !Directory.Exists(path))
                Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// A random file name of the given length, letters and digits only.
        /// </summary>
        public static string RandomizeFileName(int length)
        {
            return RandomUtil.GetRandomLetterAndDigitString(length);
        }

        /// <summary>
        /// A file in folder with a random name of nameLength characters and the extension, that
        /// does not exist yet.
        /// </summary>
        public static FileInfo GetNewUniqueFileInfo(string folder, int nameLength, string extension)
        {
            while (true)
            {
                var file = new FileInfo(Path.Combine(folder, RandomizeFileName(nameLength) + (extension ?? "")));
                if (!file.Exists)
                    return file;
            }
        }

        /// <summary>
        /// The encoding a text file's byte-order mark names; UTF-8 when it has none.
        /// </summary>
        public static Encoding GetTextFileEncoding(string path)
        {
            var bom = new byte[4];
            int n;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                n = fs.Read(bom, 0, 4);
            }
            if (n >= 4 && bom[0] == 0xFF && bom[1] == 0xFE && bom[2] == 0 && bom[3] == 0) return Encoding.UTF32;
            if (n >= 3 && bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF) return Encoding.UTF8;
            if (n >= 2 && bom[0] == 0xFF && bom[1] == 0xFE) return Encoding.Unicode;
            if (n >= 2 && bom[0] == 0xFE && bom[1] == 0xFF) return Encoding.BigEndianUnicode;
            return Encoding.UTF8;
        }
    }
}
