/*
 * String keys for image width and height, file extension and file size, marked Obsolete in favour
 * of another SystemMetadata class.
 */
using System;

namespace QuasaRo.Core.Common.Analysers.Data
{
    [Obsolete("Use QuasaRo.Common.Data.SystemMetadata instead")]
    public static class SystemMetadata
    {
        public const string ImageWidth = "ImageWidth";
        public const string ImageHeight = "ImageHeight";
        public const string FileExtension = "FileExtension";
        public const string FileSize = "FileSize";
    }
}
