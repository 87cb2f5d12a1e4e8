/*
 * An obsolete media analyser whose metadata read returns nothing.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.Analysers.Data;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Telemetry;
using Img = Leadtools.RasterImage;
using Tag = QuasaRo.Core.Common.Analysers.Data.RawMetadata;

namespace QuasaRo.Core.Conversion
{
    /// <summary>
    /// Replaced by the faster FfProbe
    /// </summary>
    [Obsolete("Replaced by FfProbeAnalyser")]
    public class MediaAnalyser : IMediaAnalyser
    {
        public IList<Tag> ReadMetadata(MediaContent content)
        {
            // Returns null, not an empty list, for any content, so callers must handle null.
            return null;
        }
    }
}
