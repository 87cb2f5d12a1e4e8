using System;
using System.Collections.Generic;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// Content stored beside a media version, e.g. a subtitle track, under a key. Properties
    /// describe it (label, kind, srclang, disabled ...).
    /// </summary>
    [Serializable]
    public class AuxiliaryContent
    {
        public string Key { get; set; }

        public byte[] Data { get; set; }

        public string ContentType { get; set; }

        public string ETag { get; set; }

        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// An auxiliary content as listed: its key, where to fetch it and its properties.
    /// </summary>
    [Serializable]
    public class AuxiliaryContentInfo
    {
        public string Key { get; set; }

        public string Url { get; set; }

        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// True when the "disabled" property is "true" (any case).
        /// </summary>
        public bool IsDisabled()
        {
            return Properties != null
                   && Properties.TryGetValue("disabled", out var disabled)
                   && string.Equals(disabled, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
