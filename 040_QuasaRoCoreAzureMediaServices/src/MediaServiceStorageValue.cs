using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Serialization;
using QuasaRo.Core.Lantavan.Play;

namespace QuasaRo.Core.AzureMediaServices
{
    /// <summary>
    /// The JSON kept in a reference's MediaStorageValue: the asset holding the original, its
    /// conversions and the properties of its auxiliary files by key.
    /// </summary>
    public class MediaServiceStorageValue
    {
        public string AssetName { get; set; }

        public string AssetBlobName { get; set; }

        public List<AzureMediaServiceConversion> Conversions { get; set; }

        public List<AzureMediaServiceConversion> ThumbnailConversions { get; set; }

        public List<AzureMediaServiceConversion> AudioConversions { get; set; }

        public Dictionary<string, Dictionary<string, string>> AuxiliaryProperties { get; set; }

        public AzureMediaServiceConversion GetConversion(VideoServiceTier tier)
        {
            return Conversions?.FirstOrDefault(c => c.Tier == tier);
        }

        public AzureMediaServiceConversion GetThumbnailConversion(string start)
        {
            return ThumbnailConversions?.FirstOrDefault(c => c.LocatorUrl == start);
        }

        /// <summary>
        /// Audio conversions are keyed by their language (null for one started without a language).
        /// </summary>
        public AzureMediaServiceConversion GetAudioConversion(string language)
        {
            return AudioConversions?.FirstOrDefault(c => string.Equals(c.LocatorUrl, language, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Removes the audio conversion of the language and returns it, or null when there was none.
        /// </summary>
        public AzureMediaServiceConversion RemoveAudioConversion(string language)
        {
            var conversion = GetAudioConversion(language);
            if (conversion != null)
            {
                AudioConversions.Remove(conversion);
            }
            return conversion;
        }

        public Dictionary<string, string> GetAuxiliaryProperties(string key)
        {
            if (AuxiliaryProperties != null && AuxiliaryProperties.TryGetValue(key, out var properties))
            {
                return properties;
            }
            return null;
        }

        public void SetAuxiliaryContentInfo(AuxiliaryContent content)
        {
            SetAuxiliaryProperties(content.Key, content.Properties);
        }

        public void SetAuxiliaryContentInfo(AuxiliaryContentInfo info)
        {
            SetAuxiliaryProperties(info.Key, info.Properties);
        }

        private void SetAuxiliaryProperties(string key, Dictionary<string, string> properties)
        {
            if (AuxiliaryProperties == null)
            {
                AuxiliaryProperties = new Dictionary<string, Dictionary<string, string>>();
            }
            AuxiliaryProperties[key] = properties ?? new Dictionary<string, string>();
        }

        public void DeleteAuxiliaryContentInfo(string key)
        {
            AuxiliaryProperties?.Remove(key);
        }

        public string ToJson()
        {
            return JsonConverter.Default.Serialize(this);
        }

        /// <summary>
        /// Null, empty or whitespace input returns null.
        /// </summary>
        public static MediaServiceStorageValue Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            return JsonConverter.Default.Deserialize<MediaServiceStorageValue>(json);
        }
    }
}
