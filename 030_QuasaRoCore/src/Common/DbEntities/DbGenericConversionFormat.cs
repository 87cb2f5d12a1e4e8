/*
 * Stores a generic conversion format as a resizable format, with nullable width and height and
 * aspect-ratio settings on top of the base format fields. It maps to and from the WebMediaFormat
 * domain type. The parameterless constructor tags the base with MediaConversionTypes.Generic, and
 * the copy constructor clones a template. ToDbGenericConversion sets the type id explicitly.
 */
using System;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbGenericConversionFormat : DbMediaConversionFormatBase, IResizeFormat
    {
        public int? Width { get; set; }

        public int? Height { get; set; }

        /// <summary>
        /// Defaults to true, so a new format keeps the aspect ratio unless it is set otherwise.
        /// </summary>
        private bool _keepAspectRatio = true; 
        public bool KeepAspectRatio
        {
            get => _keepAspectRatio;
            set => _keepAspectRatio = value;
        }

        public double AspectRatio { get; set; }

        public DbGenericConversionFormat() : base(MediaConversionTypes.Generic)
        {
        }

        /// <summary>
        /// The template goes to the base constructor first; this body then copies the size and
        /// ratio settings.
        /// </summary>
        public DbGenericConversionFormat(DbGenericConversionFormat template) : base(template)
        {
            Width = template.Width;
            Height = template.Height;
            KeepAspectRatio = template.KeepAspectRatio;
            AspectRatio = template.AspectRatio;
        }

        public override MediaFormatBase ToMediaConversionBase()
        {
            return new WebMediaFormat
            {
                Id = Id,
                Name = Name,
                SystemFormat = SystemFormat,
                AspectRatio = AspectRatio,
                MediaFormatOutputType = MediaFormatOutputType,
                Height = Height,
                Width = Width,
                KeepAspectRatio = KeepAspectRatio
            };
        }

        public static DbGenericConversionFormat ToDbGenericConversion(WebMediaFormat webMediaFormat)
        {
            // A null argument throws at once instead of failing at the first property read.
            if (webMediaFormat == null) throw new ArgumentNullException(nameof(webMediaFormat));

            return new DbGenericConversionFormat
            {
                Name = webMediaFormat.Name,
                Id = webMediaFormat.Id,
                MediaConversionTypeId = (int) MediaConversionTypes.Generic,
                Width = webMediaFormat.Width,
                Height = webMediaFormat.Height,
                MediaFormatOutputType = webMediaFormat.MediaFormatOutputType,
                AspectRatio = webMediaFormat.AspectRatio,
                KeepAspectRatio = webMediaFormat.KeepAspectRatio
            };
        }
    }
}
