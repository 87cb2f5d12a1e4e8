/*
 * Event models for the service bus: a base with event type and media item id, plus subclasses for
 * delete, update, create and configuration changes. Each subclass constructor sets its own event
 * type, so a new event already carries the right value. Both the generic helper and the static
 * Parse deserialize into the requested subtype. On a JSON error they return null.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Common.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace QuasaRo.InRiverPlugin.Common.ServiceBus
{
    /// <summary>
    /// Generic form of QuasaroEvent.Parse with the same behaviour.
    /// </summary>
    public static class QuasaroEventHelper<T> where T : QuasaroEvent
    {
        /// <summary>
        /// Deserializes straight into T without checking eventType first, so the caller must
        /// already know the subtype. Bad JSON, a missing required key or a wrong value type all
        /// return null, and so does the literal JSON null.
        /// </summary>
        public static T Parse(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException)
            {
                
            }

            return null;
        }
    }

    [Serializable]
    public class QuasaroEvent
    {
        [JsonProperty(PropertyName = "eventType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public QuasaroEventType EventType { get; set; }

        [JsonProperty(PropertyName = "mediaItemId", Required = Required.Always)]
        public int MediaItemId { get; set; }

        /// <summary>
        /// Protected, so only subclasses are created, and each of them sets EventType.
        /// </summary>
        protected QuasaroEvent() { }

        public static T Parse<T>(string json) where T : QuasaroEvent
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException)
            {

            }

            return null;
        }
    }

    [Serializable]
    public class QuasaroDeleteEvent : QuasaroEvent
    {
        public QuasaroDeleteEvent()
        {
            EventType = QuasaroEventType.MediaDeleted;
        }
    }

    [Serializable]
    public class QuasaroUpdateEvent : QuasaroEvent
    {
        [JsonProperty(PropertyName = "originalWidth", Required = Required.Always)]
        public int OriginalWidth { get; set; }

        [JsonProperty(PropertyName = "originalHeight", Required = Required.Always)]
        public int OriginalHeight { get; set; }

        [JsonProperty(PropertyName = "originalUrl", Required = Required.Always)]
        public string OriginalUrl { get; set; }

        [JsonProperty(PropertyName = "thumbnailUrl", Required = Required.Always)]
        public string ThumbnailUrl { get; set; }

        /// <summary>
        /// Required.Always means the key must be present and non-null even when there is no
        /// metadata, for example "metadata": [].
        /// </summary>
        [JsonProperty(PropertyName = "metadata", Required = Required.Always)]
        public List<DynamicMetadata> Metadata { get; set; }

        public QuasaroUpdateEvent()
        {
            EventType = QuasaroEventType.MediaUpdated;
            Metadata = new List<DynamicMetadata>();
        }
    }

    [Serializable]
    public class QuasaroCreateEvent : QuasaroEvent
    {
        [JsonProperty(PropertyName = "mimeType", Required = Required.Default)]
        [Obsolete("Will be removed in version 2.0")]
        public string MimeType { get; set; }

        [JsonProperty(PropertyName = "originalMimeType", Required = Required.Default)]
        public string OriginalMimeType { get; set; }

        [JsonProperty(PropertyName = "thumbnailMimeType", Required = Required.Default)]
        public string ThumbnailMimeType { get; set; }

        [JsonProperty(PropertyName = "mediaName", Required = Required.Always)]
        public string MediaName { get; set; }

        [JsonProperty(PropertyName = "originalWidth", Required = Required.Always)]
        public int OriginalWidth { get; set; }

        [JsonProperty(PropertyName = "originalHeight", Required = Required.Always)]
        public int OriginalHeight { get; set; }

        [JsonProperty(PropertyName = "originalUrl", Required = Required.Always)]
        public string OriginalUrl { get; set; }

        [JsonProperty(PropertyName = "thumbnailUrl", Required = Required.Always)]
        public string ThumbnailUrl { get; set; }
 
        [JsonProperty(PropertyName = "metadata", Required = Required.Always)]
        public List<DynamicMetadata> Metadata { get; set; }

        public QuasaroCreateEvent()
        {
            EventType = QuasaroEventType.MediaCreated;
            Metadata = new List<DynamicMetadata>();
        }
    }

    [Serializable]
    public class ConfigurationUpdateEvent : QuasaroEvent
    {
        [JsonProperty(PropertyName = "identifier", Required = Required.Always)]
        public string Identifier { get; set; }

        /// <summary>
        /// With no parameterless constructor, Newtonsoft calls this one. No JSON key is named id,
        /// so it passes null, and afterwards it sets Identifier and the other properties through
        /// their setters.
        /// </summary>
        public ConfigurationUpdateEvent(string id)
        {
            Identifier = id;
            EventType = QuasaroEventType.ConfigurationUpdated;
            // Sets MediaItemId to -1, so the required mediaItemId key is written with that value.
            MediaItemId = -1;
        }
    }

}
