using System;

namespace Valnomex.Google.LibWebP
{
    /// <summary>One RIFF chunk of a WebP file: its FourCC (padded with spaces, so "XMP" is "XMP ") and payload.</summary>
    public class WebPChunk
    {
        private byte[] _data = new byte[0];

        public WebPChunk(string fourCC)
        {
            if (fourCC == null || fourCC.Length == 0 || fourCC.Length > 4)
            {
                throw new ArgumentException("A chunk id has 1 to 4 characters", nameof(fourCC));
            }
            FourCC = fourCC.PadRight(4);
        }

        public string FourCC { get; }

        public void SetData(byte[] data)
        {
            _data = (byte[])(data ?? new byte[0]).Clone();
        }

        /// <summary>A copy of the payload.</summary>
        public byte[] ToArray()
        {
            return (byte[])_data.Clone();
        }
    }
}
