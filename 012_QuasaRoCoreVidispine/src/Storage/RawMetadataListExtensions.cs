/*
 * Builds typed RawMetadata entries and appends them to a list, skipping absent values. Integer and
 * decimal text is parsed with NumberStyles.Any under the culture held in the VidispineConfig, and
 * a parse failure throws QuasaRoCoreException instead of adding anything. Each overload ends in
 * AddRawMetadata, which creates the entry with the chosen MetadataTypes and definition type; the
 * definition type defaults to System.
 */
using QuasaRo.Common.Data;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.Analysers.Data;
using QuasaRo.Vidispine.Common.Configuration;

using System.Collections.Generic;
using System.Globalization;


namespace QuasaRo.Core.Vidispine.Storage {

    internal static class RawMetadataListExtensions {

        public static void AddIntegerMetadata(this IList<RawMetadata> list, VidispineConfig config, string value, string name, MetadataDefinitionTypes definitionType = MetadataDefinitionTypes.System) {

            // A null or empty input adds nothing and is not an error; only non-empty text that
            // fails to parse throws.
            if (string.IsNullOrEmpty(value)) {
                return;
            }

            int intValue;
            // NumberStyles.Any accepts signs, thousands separators and currency symbols. With a
            // culture whose decimal separator is '.', "1,234" gives 1234, while "1.5" has a
            // nonzero fraction, fails and throws.
            if (!int.TryParse(value, NumberStyles.Any, config.Culture, out intValue)) {
                throw new QuasaRoCoreException($"Cannot convert the supplied value '{value}' to an integer.");
            }

            AddIntegerMetadata(list, intValue, name, definitionType);
        }


        public static void AddIntegerMetadata(this IList<RawMetadata> list, int value, string name, MetadataDefinitionTypes definitionType = MetadataDefinitionTypes.System) {
            AddRawMetadata(list, value, name, MetadataTypes.Integer, definitionType);
        }


        public static void AddDecimalMetadata(this IList<RawMetadata> list, VidispineConfig config, string value, string name, MetadataDefinitionTypes definitionType = MetadataDefinitionTypes.System) {

            if (string.IsNullOrEmpty(value)) {
                return;
            }

            decimal decimalValue;
            if (!decimal.TryParse(value, NumberStyles.Any, config.Culture, out decimalValue)) {
                throw new QuasaRoCoreException($"Cannot convert the supplied value '{value}' to a decimal.");
            }

            AddRawMetadata(list, decimalValue, name, MetadataTypes.Decimal, definitionType);
        }


        public static void AddStringMetadata(this IList<RawMetadata> list, string value, string name, MetadataDefinitionTypes definitionType = MetadataDefinitionTypes.System) {
            if (string.IsNullOrEmpty(value)) {
                return;
            }
            AddRawMetadata(list, value, name, MetadataTypes.String, definitionType);
        }


        /// <summary>
        /// Only null is skipped here. An empty string passed straight to this method would still be
        /// added, because the empty check lives in AddStringMetadata.
        /// </summary>
        public static void AddRawMetadata(this IList<RawMetadata> list, object value, string name, MetadataTypes type, MetadataDefinitionTypes definitionType) {
            if (value == null) {
                return;
            }

            RawMetadata metadata = new RawMetadata {
                DefinitionType = definitionType,
                Type = type,
                Name = name,
                Value = value
            };

            list.Add(metadata);
        }
    }
}
