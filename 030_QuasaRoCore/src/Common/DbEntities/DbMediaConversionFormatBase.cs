/*
 * Abstract base for stored media conversion formats. The output format is kept both as free text
 * in Format and as a parsed MediaFormatOutputTypes value. Changing Format marks the parsed value
 * stale; the next read of MediaFormatOutputType parses the text once, ignoring case, and caches
 * the result, falling back to Unknown. ToDbMediaConversion sends a data-layer format to the image
 * or generic subclass factory. IdComparer lets sets and dictionaries treat formats with equal Id
 * as the same.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public abstract class DbMediaConversionFormatBase
    {
        /// <summary>
        /// Compares formats by Id alone. GetHashCode returns Id, so formats that compare equal also
        /// hash alike.
        /// </summary>
        public class IdComparer : IEqualityComparer<DbMediaConversionFormatBase>
        {
            /// <summary>
            /// One shared instance, created on first use. The private constructor makes callers go
            /// through Instance.
            /// </summary>
            private static readonly Lazy<IdComparer> LazyInstance = new Lazy<IdComparer>(() => new IdComparer());

            public static IdComparer Instance { get { return LazyInstance.Value; } }

            private IdComparer()
            { }

            public bool Equals(DbMediaConversionFormatBase x, DbMediaConversionFormatBase y)
            {
                // Two nulls count as equal; a null against a non-null does not.
                if (ReferenceEquals(x, y))
                    return true;
                if (x == null || y == null)
                    return false;
                return x.Id == y.Id;
            }

            public int GetHashCode(DbMediaConversionFormatBase obj)
            {
                return obj.Id;
            }
        }

        /// <summary>
        /// The defaults agree with each other: the text Original, the parsed value Original, and no
        /// parse pending.
        /// </summary>
        private string _format = "Original";
        private MediaFormatOutputTypes _mediaFormatOutputType = MediaFormatOutputTypes.Original;
        private bool _conversionFormatUnparsed;

        public abstract MediaFormatBase ToMediaConversionBase();

        public int Id { get; set; }
        public int MediaConversionTypeId { get; set; }

        public MediaConversionTypes MediaConversionType
        {
            get { return (MediaConversionTypes) MediaConversionTypeId; }
            set { MediaConversionTypeId = (int) value; }
        }

        public string Name { get; set; }

        public string Format
        {
            get { return _format; }
            set
            {
                // Unchanged text keeps the cached parse. Any new text makes the next read of
                // MediaFormatOutputType parse again.
                if (_format == value)
                    return;
                _format = value;
                _conversionFormatUnparsed = true;
            }
        }

        public MediaFormatOutputTypes MediaFormatOutputType
        {
            get
            {
                if (_conversionFormatUnparsed)
                {
                    try
                    {
                        // Text matching a member name in any case parses to that member. A numeric
                        // string such as "7" parses to that number even if no member has it. Null,
                        // or text matching nothing, falls into the catch and becomes Unknown.
                        _mediaFormatOutputType =
                            (MediaFormatOutputTypes)
                                Enum.Parse(typeof(MediaFormatOutputTypes), Format, true);
                    }
                    catch (Exception)
                    {
                        _mediaFormatOutputType = MediaFormatOutputTypes.Unknown;
                    }
                    // Cleared even after a failed parse, so text that cannot be parsed is not
                    // retried on every read.
                    _conversionFormatUnparsed = false;
                }
                return _mediaFormatOutputType;
            }

            set
            {
                // Writing Format first marks a parse as pending. The next two lines then store the
                // known value and clear the flag, so no parse happens.
                Format = value.ToString();
                _mediaFormatOutputType = value;
                _conversionFormatUnparsed = false;
            }
        }

        public bool SystemFormat { get; set; }
        public List<DbMediaConversionEffect> Effects { get; set; }

        /// <summary>
        /// Each subclass fixes its conversion type when it is constructed.
        /// </summary>
        protected DbMediaConversionFormatBase(MediaConversionTypes type)
        {
            MediaConversionTypeId = (int)type;
        }

        /// <summary>
        /// Copies identity, name and format text but not Effects. Format goes through its setter,
        /// so the output type is parsed on first read.
        /// </summary>
        protected DbMediaConversionFormatBase(DbMediaConversionFormatBase template)
        {
            MediaConversionTypeId = template.MediaConversionTypeId;

            Id = template.Id;
            Name = template.Name;
            Format = template.Format;
            SystemFormat = template.SystemFormat;
        }

        /// <summary>
        /// Only ImageFormat and WebMediaFormat are handled; any other type throws
        /// NotImplementedException. A null format fails with NullReferenceException at
        /// format.GetType().
        /// </summary>
        public static DbMediaConversionFormatBase ToDbMediaConversion(MediaFormatBase format)
        {
            var imageFormat = format as ImageFormat;
            if (imageFormat != null)
                return DbImageConversionFormat.ToDbImageConversion(imageFormat);

            var webFormat = format as WebMediaFormat;
            if (webFormat != null)
                return DbGenericConversionFormat.ToDbGenericConversion(webFormat);

            throw new NotImplementedException("Conversion from " + format.GetType().Name + " to DbMediaConversionFormatBase is not implemented.");
        }
    }
}
