/*
 * Enums for search filters on media metadata. Each member carries an attribute that holds its
 * display text, its numeric bounds or a MIME type prefix.
 */
using QuasaRo.UI.Mvc.Controllers;
using QuasaRo.Common.Data;
using System.ComponentModel.DataAnnotations;

namespace QuasaRo.UI.Mvc.Models.Search
{
    public enum MetadataOptionSplits
    {
        [QuasaRo.Common.Lib.ComponentModel.EnumDisplayNameAttribute(":")]
        KeyValue,
        [QuasaRo.Common.Lib.ComponentModel.EnumDisplayNameAttribute("–")]
        RangeValue
    }    public enum MediaSizeGroup
    {
        /// <summary>
        /// Each member holds a lower and an upper size bound, and the ranges do not overlap. For
        /// example, 255 ends XSmall and 256 starts Small, and XLarge runs up to int.MaxValue.
        /// </summary>
        [MediaSizeGroupIdentifier(0, 255)]
        XSmall,
        [MediaSizeGroupIdentifier(256, 999)]
        Small,
        [MediaSizeGroupIdentifier(1000, 2499)]
        Medium,
        [MediaSizeGroupIdentifier(2500, 3999)]
        Large,
        [MediaSizeGroupIdentifier(4000, int.MaxValue)]
        XLarge,
    }

    public enum MediaOrientation
    {
        /// <summary>
        /// Each orientation holds a pair of ratio bounds, and each upper bound is reused as the
        /// next member's lower bound.
        /// </summary>
        [MediaOrientationIdentifier(0f, 9f / 16f)]
        Story,

        [MediaOrientationIdentifier(9f / 16f, 0.8333332f)]
        Portrait,

        [MediaOrientationIdentifier(0.8333332f, 1.2f)]
        Square,

        [MediaOrientationIdentifier(1.2f, 1.9999999f)]
        Landscape,

        [MediaOrientationIdentifier(1.9999999f, 2.1474836E+09f)]
        Panorama
    }

    public enum MediaTypeGroup
    {
        [MediaTypeGroupIdentifier("image/")]
        Images,
        [MediaTypeGroupIdentifier("video/")]
        Videos,
        /// <summary>
        /// Other has no prefix attribute.
        /// </summary>
        Other
    }

    public enum MediaMetadataOptionPropertyAssignedId
    {
        ModifiedBy = -1,
        Modified = -2
    }
}
