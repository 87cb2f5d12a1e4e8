using System;

namespace QuasaRo.UI.Mvc.Models.Search
{
    /// <summary>
    /// Width-to-height ratio range of a <see cref="MediaOrientation"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class MediaOrientationIdentifierAttribute : Attribute
    {
        public float MinAspectRatio { get; }

        public float MaxAspectRatio { get; }

        public MediaOrientationIdentifierAttribute(float minAspectRatio, float maxAspectRatio)
        {
            MinAspectRatio = minAspectRatio;
            MaxAspectRatio = maxAspectRatio;
        }
    }
}
