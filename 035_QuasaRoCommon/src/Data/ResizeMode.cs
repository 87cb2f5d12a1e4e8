using System.ComponentModel.DataAnnotations;
using QuasaRo.Common.Properties;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// Display names come from Resources, keyed "ResizeMode_" plus the member name.
    /// </summary>
    public enum ResizeMode
    {
        [Display(Name = "ResizeMode_ScaleToFit", ResourceType = typeof(Resources))]
        ScaleToFit = 0,
        [Display(Name = "ResizeMode_ScaleToFill", ResourceType = typeof(Resources))]
        ScaleToFill = 1,
        /// <summary>
        /// Resize to exactly the given width and height (no ratio kept, no crop).
        /// </summary>
        None = 2
    }
}
