using System;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// Media shown on the web, with its size. The Format* values describe the requested format;
    /// when no format is applied they equal the actual values.
    /// </summary>
    [Serializable]
    [MediaFormatType(typeof(WebMediaFormat))]
    public class WebMedia : Media, ISizeInformation
    {
        public int Width { get; set; }

        public int Height { get; set; }

        public double AspectRatio { get; set; }

        public int FormatWidth { get; set; }

        public int FormatHeight { get; set; }

        public double FormatAspectRatio { get; set; }

        public WebMedia()
        {
        }

        public WebMedia(WebMedia media)
            : base(media)
        {
            Width = media.Width;
            Height = media.Height;
            AspectRatio = media.AspectRatio;
            FormatWidth = media.FormatWidth;
            FormatHeight = media.FormatHeight;
            FormatAspectRatio = media.FormatAspectRatio;
        }

        public override Media Clone()
        {
            return new WebMedia(this);
        }
    }
}
