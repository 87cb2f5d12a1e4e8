/*
 * Media type tied to ImageFormat by attribute; Clone is overridden so that copies keep the Image
 * runtime type.
 */
using System;

namespace QuasaRo.Common.Data
{
    [Serializable]
    [MediaFormatType(typeof(ImageFormat))]
    public class Image: Thumbnail
    {
        public Image()
        {
        }

        public Image(Image image)
            : base(image)
        {
        }

        public override Media Clone()
        {
            return new Image(this);
        }
    }
}
