using System;

namespace QuasaRo.UI.Mvc.Models.Search
{
    /// <summary>
    /// Pixel range of a <see cref="MediaSizeGroup"/>: width or height between MinSize and MaxSize,
    /// both inclusive.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class MediaSizeGroupIdentifierAttribute : Attribute
    {
        public int MinSize { get; }

        public int MaxSize { get; }

        public MediaSizeGroupIdentifierAttribute(int minSize, int maxSize)
        {
            MinSize = minSize;
            MaxSize = maxSize;
        }
    }
}
