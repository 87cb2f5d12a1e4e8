using System;

namespace QuasaRo.Core.Common.Search
{
    /// <summary>
    /// Type metadata can be indexed as.
    /// </summary>
    public interface IIndexableMetadata
    {
        /// <summary>
        /// Gets or sets the definition id.
        /// </summary>
        int DefinitionId { get; set; }
        /// <summary>
        /// Gets or sets the language.
        /// </summary>
        string Language { get; set; }
        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        string Value { get; set; }
        /// <summary>
        /// Gets or sets the normalized value.
        /// </summary>
        string NormalizedValue { get; set; }
        /// <summary>
        /// Gets or sets the boolean value.
        /// </summary>
        bool? BooleanValue { get; set; }
        /// <summary>
        /// Gets or sets the integer value.
        /// </summary>
        int? IntegerValue { get; set; }
        /// <summary>
        /// Gets or sets the double value.
        /// </summary>
        double? DoubleValue { get; set; }
        /// <summary>
        /// Gets or sets the date value.
        /// </summary>
        DateTime? DateValue { get; set; }
    }
}
