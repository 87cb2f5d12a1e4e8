using System;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// A format that transforms the video itself (trim, resize, ...).
    /// </summary>
    [Serializable]
    public class VideoFormat : WebMediaFormat
    {
        public VideoFormat()
        {
        }

        public VideoFormat(VideoFormat format)
        {
            CopyFrom(format);
        }

        public override MediaFormatBase Clone()
        {
            if (GetType() != typeof(VideoFormat))
            {
                throw new NotImplementedException("Clone for type" + GetType().FullName + " is not supported");
            }
            return new VideoFormat(this);
        }

        public bool Equals(VideoFormat other)
        {
            return base.Equals(other);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as VideoFormat);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
