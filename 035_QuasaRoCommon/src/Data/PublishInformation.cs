using System;
using System.Collections.Generic;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// Where a media item version is published: the publishing source and, when asked for, the
    /// published media and its publish details.
    /// </summary>
    [Serializable]
    public class PublishInformation
    {
        public int PublishingSourceId { get; set; }

        public string PublishingSourceIdentifier { get; set; }

        public Media Media { get; set; }

        public List<PublishDetails> PublishDetails { get; set; }
    }
}
