using System.Drawing;
using System.IO;

namespace QuasaRo.Core.Vidispine.Properties
{
    /// <summary>
    /// The placeholders shown while a video is being stored or transcoded, embedded in the
    /// assembly beside this class.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap TemporaryVideoImage
        {
            get
            {
                using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("QuasaRo.Core.Vidispine.Properties.TemporaryVideoImage.png"))
                {
                    return new Bitmap(new MemoryStream(ReadAll(stream)));
                }
            }
        }

        internal static byte[] TemporaryVideo
        {
            get
            {
                using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("QuasaRo.Core.Vidispine.Properties.TemporaryVideo.mp4"))
                {
                    return ReadAll(stream);
                }
            }
        }

        private static byte[] ReadAll(Stream stream)
        {
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
    }
}
