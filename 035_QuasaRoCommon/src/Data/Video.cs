using System;

namespace QuasaRo.Common.Data
{
    [Serializable]
    [MediaFormatType(typeof(WebMediaFormat))]
    public class Video : WebMedia
    {
        public Video()
        {
        }

        public Video(Video video)
            : base(video)
        {
        }

        public override Media Clone()
        {
            return new Video(this);
        }
    }
}
