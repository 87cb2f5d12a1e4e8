/*
 * Form input for adding a media converter; validation rejects a negative Priority and a missing
 * Type.
 */
using System.ComponentModel.DataAnnotations;

namespace QuasaRo.UI.Mvc.Areas.Utility.Models
{
    public class AddMediaConverterModel
    {
        [Range(0,int.MaxValue)]
        public int Priority { get; set; }

        [Required]
        public string Type { get; set; }
    }
}
