using System;
using System.Collections.Generic;

namespace QuasaRo.Core.AzureMediaServices.Vtt
{
    /// <summary>
    /// The header of a WebVTT track: its "key: value" lines (keys in any case) and the text of its
    /// NOTE blocks.
    /// </summary>
    public class VttTrack
    {
        public Dictionary<string, string> Meta { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public List<string> Comments { get; } = new List<string>();
    }
}
