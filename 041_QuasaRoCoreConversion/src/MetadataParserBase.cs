/*
 * A base for parsers that read a metadata type and a value from an item of type T. A subclass
 * either passes a fixed type and a value delegate, which take priority, or overrides
 * GetMetadataTypeInner and GetValueInner. Static helpers turn rationals and byte arrays into
 * strings for those parsers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;
using QuasaRo.Core.Common.Logging;
using Leadtools;

namespace QuasaRo.Core.Conversion
{
    abstract class MetadataParserBase<T>
    {
        /// <summary>
        /// A static field in a generic class exists once per closed T. The first instance built for
        /// a given T names the logger after its own runtime type, and every later subclass with
        /// that T shares it.
        /// </summary>
        protected static ILog Log;

        public string Name { get; }

        public MetadataDefinitionTypes MetadataDefinitionType { get; private set; }

        /// <summary>
        /// Null when the two-argument constructor was used, so that GetMetadataType defers to the
        /// subclass.
        /// </summary>
        readonly MetadataTypes? _metataType;
        readonly Func<T, object> _valueParser;

        /// <summary>
        /// The chained constructor runs first and sets Name and the logger. The null check on
        /// valueParser happens only after that.
        /// </summary>
        protected MetadataParserBase(string name, MetadataDefinitionTypes definitionType, MetadataTypes metadaType, Func<T, object> valueParser) : this(name, definitionType)
        {
            if (valueParser == null) throw new ArgumentNullException(nameof(valueParser));
            _metataType = metadaType;
            _valueParser = valueParser;
        }

        protected MetadataParserBase(string name, MetadataDefinitionTypes definitionType)
        {
            Name = name;
            MetadataDefinitionType = definitionType;
            if (Log == null) Log = LogManager.GetLogger(GetType());
        }

        public MetadataTypes GetMetadataType(T item)
        {
            if (_metataType != null) return _metataType.Value;
            return GetMetadataTypeInner(item);
        }

        protected abstract MetadataTypes GetMetadataTypeInner(T item);

        public object GetValue(T item)
        {
            // Exceptions from the delegate are logged and turned into null. Exceptions from
            // GetValueInner are not caught.
            if (_valueParser != null) {
                try {
                    return _valueParser(item);
                } catch (Exception ex) {
                    Log.Warn("Error parsing Metadata " + this.Name, ex);
                    return null; 
                }
            }
            return GetValueInner(item);
        }

        protected abstract object GetValueInner(T item);

        /// <summary>
        /// Joins the values with ", ". Example: 1/2 and 6/2 give "1/2, 3". An empty sequence
        /// returns null.
        /// </summary>
        protected static string RationalToString(IEnumerable<RasterMetadataRational> rat)
        {
            string val = null;

            foreach (var r in rat)
            {
                var pre = string.Empty;
                if (val != null) pre = val + ", ";
                val = RationalToString(r.Numerator, r.Denominator);
                val = pre + val;
            }
            return val;
        }

        /// <summary>
        /// Same as the overload above, but joined with a single space.
        /// </summary>
        protected static string URationalToString(IEnumerable<RasterMetadataURational> urat)
        {
            string val = null;
            foreach (var r in urat)
            {
                var pre = string.Empty;
                if (val != null) pre = val + " ";
                val = RationalToString(r.Numerator, r.Denominator);
                val = pre + val;
            }
            return val;
        }

        /// <summary>
        /// Example: -6/3 gives "-2"; 5/-10 has denominator 10 and gives "-0.5"; 3/4 gives "3/4";
        /// 1/30 gives "0.033333". Math.Abs throws OverflowException for long.MinValue.
        /// </summary>
        protected static string RationalToString(long numerator, long denominator)
        {
            if (denominator == 0) return "Division by zero";
            int negativeParts = 0;
            if (numerator < 0)
            {
                numerator = Math.Abs(numerator);
                negativeParts++;
            }
            if (denominator < 0)
            {
                denominator = Math.Abs(denominator);
                negativeParts++;
            }

            var negative = negativeParts == 1 ? "-" : "";
            if (numerator % denominator == 0) return negative + (numerator / denominator);

            // maybe if very crazy just return double string.
            if (denominator == 10 || denominator > 20) return negative + (1.0 * numerator / denominator).ToString("0.######");
            return negative + numerator + "/" + denominator;
        }

        protected static string GetByteValue(byte[] bytes)
        {
            // The two-byte sequence 0x02, 0x00 is rendered as "inch". Any other bytes are decoded
            // as UTF-8.
            if (bytes.Length == 2 && bytes[0] == 0x02 && bytes[1] == 0) return "inch";
            return new UTF8Encoding().GetString(bytes);
        }

        protected static string GetStringValueFromType(byte[] bytes, RasterCommentMetadataType type)
        {
            var encoding = GetEncoding(bytes, type);
            return GetStringValue(bytes, encoding);
        }

        static Encoding GetEncoding(byte[] bytes, RasterCommentMetadataType type)
        {
            // Comment types whose names start with "Iptc" use the Mac code page when
            // StringUtil.IsMacintosh accepts the bytes. Otherwise UTF-8 is used if
            // StringUtil.IsUtf8 accepts them, and UTF-7 if not.
            if (type.ToString().StartsWith("Iptc") && StringUtil.IsMacintosh(bytes)) return Encoding.GetEncoding("macintosh");
            if (StringUtil.IsUtf8(bytes)) return Encoding.UTF8;
            return Encoding.UTF7;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
        protected static string GetStringValue(byte[] bytes)
        {
            // Uses the ANSI code page of the current thread's culture, so the same bytes can
            // decode differently on different cultures.
            return GetStringValue(bytes, Encoding.GetEncoding(System.Threading.Thread.CurrentThread.CurrentCulture.TextInfo.ANSICodePage));
        }

        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
        protected static string GetStringValue(byte[] bytes, Encoding encoding)
        {
            var str = encoding.GetString(bytes);
            // Null characters are removed only when the string ends with one, and then every one
            // goes. Example: "AB\0C\0" becomes "ABC", while "A\0B" stays as it is.
            if (str.EndsWith("\0")) str = str.Replace("\0", "");
            return str;
        }
    }
}
