/*
 * Stores an image conversion format: width, height, dpi, aspect-ratio settings, an ICC profile
 * string and a compression quality, on top of the base format fields. A constructor and the static
 * ToDbImageConversion each build an entity from an ImageFormat. ToMediaConversionBase builds an
 * ImageFormat back from the entity. A copy constructor clones an existing entity from a template.
 */
using System;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbImageConversionFormat : DbMediaConversionFormatBase, IResizeFormat
    {
        public int? Width { get; set; }

        public int? Height { get; set; }

        public int? Dpi { get; set; }

        /// <summary>
        /// Defaults to true, so a new format keeps the aspect ratio unless it is set otherwise.
        /// </summary>
        private bool _keepAspectRatio = true;
        public bool KeepAspectRatio
        {
            get => _keepAspectRatio;
            set => _keepAspectRatio = value;
        }

        public string IccProfile { get; set; }

        public double AspectRatio { get; set; }

        private byte? _compressionQuality;

        public byte? CompressionQuality
        {
            get => _compressionQuality;
            set
            {
                // Values above 100 are capped, so 150 is stored as 100, while null and 0 to 100
                // pass through unchanged; every assignment in this class goes through this setter,
                // so copied values are capped too.
                _compressionQuality = value;
                if (_compressionQuality > 100)
                {
                    _compressionQuality = 100;
                }
            }
        }


        public DbImageConversionFormat() : base(MediaConversionTypes.Image)
        {
        }


        /// <summary>
        /// The template goes to the base constructor first; this body then copies the
        /// image-specific settings.
        /// </summary>
        public DbImageConversionFormat(DbImageConversionFormat template) : base(template)
        {
            Width = template.Width;
            Height = template.Height;
            Dpi = template.Dpi;
            KeepAspectRatio = template.KeepAspectRatio;
            IccProfile = template.IccProfile;
            AspectRatio = template.AspectRatio;
            CompressionQuality = template.CompressionQuality;
        }

        public DbImageConversionFormat(ImageFormat format) : base(MediaConversionTypes.Image)
        {
            AspectRatio = format.AspectRatio;
            CompressionQuality = format.CompressionQuality;
            Dpi = format.Dpi;
            Height = format.Height;
            IccProfile = format.IccProfile;
            KeepAspectRatio = format.KeepAspectRatio;
            Width = format.Width;
            Id = format.Id;
            Name = format.Name;
            MediaFormatOutputType = format.MediaFormatOutputType;
            // SystemFormat is nullable on ImageFormat and is copied only when it has a value;
            // otherwise the base default stays.
            if (format.SystemFormat != null)
                this.SystemFormat = format.SystemFormat.Value;
        }


        public override MediaFormatBase ToMediaConversionBase()
        {
            // SystemFormat is passed back as it is, whereas the ImageFormat constructor reads it
            // only when the nullable source has a value.
            return new ImageFormat
            {
                Name = Name,
                Id = Id,
                Width = Width,
                Height = Height,
                MediaFormatOutputType = MediaFormatOutputType,
                AspectRatio = AspectRatio,
                Dpi = Dpi,
                KeepAspectRatio = KeepAspectRatio,
                IccProfile = IccProfile,
                CompressionQuality = CompressionQuality,
                SystemFormat = SystemFormat
            };
        }

        public static DbMediaConversionFormatBase ToDbImageConversion(ImageFormat imageFormat)
        {
            // A null imageFormat throws a NullReferenceException at the first property read.
            return new DbImageConversionFormat
            {
                Name = imageFormat.Name,
                Id = imageFormat.Id,
                MediaConversionTypeId = (int) MediaConversionTypes.Image,
                Width = imageFormat.Width,
                Height = imageFormat.Height,
                MediaFormatOutputType = imageFormat.MediaFormatOutputType,
                AspectRatio = imageFormat.AspectRatio,
                Dpi = imageFormat.Dpi,
                KeepAspectRatio = imageFormat.KeepAspectRatio,
                IccProfile = imageFormat.IccProfile,
                CompressionQuality = imageFormat.CompressionQuality
            };
        }
    }
}
