using System;

namespace QuasaRo.Common.Data
{
    [Serializable]
    [MediaFormatType(typeof(ThumbnailFormat))]
    public class Thumbnail : WebMedia
    {
        public Thumbnail()
        {
        }

        public Thumbnail(Thumbnail thumbnail)
            : base(thumbnail)
        {
        }

        public override Media Clone()
        {
            return new Thumbnail(this);
        }
    }
}
