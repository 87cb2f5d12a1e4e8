using System;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// Where and by whom media was published; stored as JSON in PublishDetails.Data.
    /// </summary>
    [Serializable]
#pragma warning disable 618
    public class PublishDetailsData : IUserPublishDetailsData, IPublishDetailsData
#pragma warning restore 618
    {
        public string Text { get; set; }

        public string Url { get; set; }

        public string GroupId { get; set; }

        public string User { get; set; }
    }
}
