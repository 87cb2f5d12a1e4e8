/*
 * Model for one shape tag page, holding that tag's transcode preset.
 */
using QuasaRo.Vidispine.Common.Data;

namespace QuasaRo.UI.Mvc.Models.Vidispine
{
    public class ShapeTagModel : ApplicationModel
    {
        public TranscodePresetDocument ShapePreset;
    }
}
