/*
 * Two export metadata choices with values 0 and 1, each with a display name looked up by key in
 * the Resources class.
 */
using System;
using System.ComponentModel.DataAnnotations;
using QuasaRo.Common.Properties;

namespace QuasaRo.Common.Data
{
    [Serializable]
    public enum ExportMetadataTypes
    {
        [Display(Name = "ExportMetadataTypes_EmbeddedXmp", ResourceType = typeof(Resources))]
        EmbeddedXmp = 1,
        [Display(Name = "ExportMetadataTypes_None", ResourceType = typeof(Resources))]
        None = 0
    }
}
