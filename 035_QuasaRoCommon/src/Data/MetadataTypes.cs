/*
 * Lists the value kinds a metadata field can hold, numbered 0 to 6, each with a Display attribute
 * whose Name is the key of a localized label in the Resources class.
 */
using System.ComponentModel.DataAnnotations;
using QuasaRo.Common.Properties;

namespace QuasaRo.Common.Data
{
    public enum MetadataTypes
    {
        /// <summary>
        /// Undefined is 0, so an unset field of this type reads as Undefined.
        /// </summary>
        [Display(Name = "MetadataTypes_Undefined", ResourceType = typeof(Resources))]
        Undefined = 0,
        [Display(Name = "MetadataTypes_String", ResourceType = typeof(Resources))]
        String = 1,
        [Display(Name = "MetadataTypes_DateTime", ResourceType = typeof(Resources))]
        DateTime = 2,
        [Display(Name = "MetadataTypes_Integer", ResourceType = typeof(Resources))]
        Integer = 3,
        [Display(Name = "MetadataTypes_Boolean", ResourceType = typeof(Resources))]
        Boolean = 4,
        [Display(Name = "MetadataTypes_LongString", ResourceType = typeof(Resources))]
        LongString = 5,
        [Display(Name = "MetadataTypes_Decimal", ResourceType = typeof(Resources))]
        Decimal = 6
    }
}
