using System;
using QuasaRo.Common.Serialization;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// One record of publishing a media content reference.
    /// </summary>
    [Serializable]
    public class PublishDetails : IItem<int>
    {
        public int Id { get; set; }

        public DateTime Date { get; set; }

        /// <summary>
        /// The publish details data as JSON.
        /// </summary>
        public string Data { get; set; }

        /// <summary>
        /// Reads Data as T; null when there is no data.
        /// </summary>
        public T GetUserData<T>() where T : class, IUserPublishDetailsData
        {
            return string.IsNullOrWhiteSpace(Data) ? null : JsonConverter.Default.Deserialize<T>(Data);
        }
    }
}
