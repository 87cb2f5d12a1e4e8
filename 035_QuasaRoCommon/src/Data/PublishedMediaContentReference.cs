using System;

namespace QuasaRo.Common.Data
{
    [Serializable]
    public class PublishedMediaContentReference
    {
        public string PublishedMediaContentReferenceId { get; set; }

        public string MediaContentReferenceId { get; set; }

        public int PublishingSourceId { get; set; }

        public string PublishingSourceIdentifier { get; set; }

        /// <summary>
        /// The published media, as JSON.
        /// </summary>
        public string MediaInformation { get; set; }
    }
}
