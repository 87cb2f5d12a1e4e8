namespace QuasaRo.Core.CognitiveService.Azure.Data
{
    using QuasaRo.Common.Lib;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Result object from Cognitive Services ImageAnalyzer
    /// </summary>
    [Serializable]
    public class ImageAnalyzerResponse : CognitiveServiceErrorResponse
    {
        /// <summary>
        /// Gets or sets Categories
        /// </summary>
        [JsonProperty(PropertyName = "categories")]
        public List<ImageAnalyzerCategory> Categories { get; set; }

        /// <summary>
        /// Gets or sets Tags
        /// </summary>
        public List<Tag> Tags { get; set; }

        /// <summary>
        /// Gets or sets Color
        /// </summary>
        public Color Color { get; set; }

        /// <summary>
        /// Gets or sets Faces
        /// </summary>
        public List<Faces> Faces { get; set; }

        /// <summary>
        /// Gets or sets Description
        /// </summary>
        public Description Description { get; set; }

        /// <summary>
        /// Gets or sets ImageType
        /// </summary>
        public ImageType ImageType { get; set; }

        /// <summary>
        /// Gets or sets Objects
        /// </summary>
        public List<ImageAnalyzerObjects> Objects { get; set; }

        /// <summary>
        /// Gets or sets Brands
        /// </summary>
        public List<Brands> Brands { get; set; }
    }

    /// <summary>
    /// ImageAnalyzerCategory
    /// </summary>
    public class ImageAnalyzerCategory
    {
        /// <summary>
        /// Gets or sets Name
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets Score
        /// </summary>
        [JsonProperty(PropertyName = "score")]
        public float Score { get; set; }

        /// <summary>
        /// Gets or sets Detail
        /// </summary>
        public Detail Detail { get; set; }

        /// <summary>
        /// Translations are left unset by the service and filled elsewhere, one entry per language.
        /// </summary>
        public List<TranslatedText> Translations { get; set; }
    }

    /// <summary>
    /// This holds the translated names of one label for a single language.
    /// </summary>
    public class TranslatedText
    {
        public string Language { get; set; }

        public List<string> TranslatedNames { get; set; }
    }

    /// <summary>
    /// Describe Detail
    /// </summary>
    public class Detail
    {
        /// <summary>
        /// Gets or sets Celebrities
        /// </summary>
        public List<Celebrities> Celebrities { get; set; }

        /// <summary>
        /// Gets or sets Landmarks
        /// </summary>
        public List<Landmarks> Landmarks { get; set; }
    }

    /// <summary>
    /// Landmarks
    /// </summary>
    public class Landmarks
    {
        /// <summary>
        /// Gets or sets Name
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets Confidence
        /// </summary>
        [JsonProperty(PropertyName = "confidence")]
        public float Confidence { get; set; }
    }

    /// <summary>
    /// Celebrities
    /// </summary>
    public class Celebrities
    {
        /// <summary>
        /// Gets or sets Name
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets Confidence
        /// </summary>
        [JsonProperty(PropertyName = "confidence")]
        public float Confidence { get; set; }
    }

    /// <summary>
    /// ImageAnalyzerTag
    /// </summary>
    public class Tag
    {
        /// <summary>
        /// Gets or sets Name
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets Confidence
        /// </summary>
        [JsonProperty(PropertyName = "confidence")]
        public float Confidence { get; set; }

        public List<TranslatedText> Translations { get; set; }
    }

    /// <summary>
    /// Describe what an image is about.
    /// </summary>
    public class Description
    {
        /// <summary>Gets or sets Tags</summary>
        [JsonProperty(PropertyName = "tags")]
        public List<string> Tags { get; set; }

        /// <summary>Gets or sets Captions</summary>
        [JsonProperty(PropertyName = "captions")]
        public List<Captions> Captions { get; set; }
    }

    /// <summary>
    /// Captions
    /// </summary>
    public class Captions
    {
        /// <summary>
        /// Gets or sets Text
        /// </summary>
        [JsonProperty(PropertyName = "text")]
        public string Text { get; set; }

        /// <summary>
        /// Gets or sets Confidence
        /// </summary>
        [JsonProperty(PropertyName = "confidence")]
        public float Confidence { get; set; }

        public List<TranslatedText> Translations { get; set; }
    }

    /// <summary>
    /// Brands
    /// </summary>
    public class Brands
    {
        /// <summary>
        /// Gets or sets Name.
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets Confidence.
        /// </summary>
        [JsonProperty(PropertyName = "confidence")]
        public float Confidence { get; set; }

        /// <summary>
        /// Gets or sets Rectangle.
        /// </summary>
        [JsonProperty(PropertyName = "rectangle")]
        public Rectangle Rectangle { get; set; }
    }

    /// <summary>
    /// ImageAnalyzerObjects.
    /// </summary>
    public class ImageAnalyzerObjects
    {
        /// <summary>
        /// Gets or sets Rectangle.
        /// </summary>
        [JsonProperty(PropertyName = "rectangle")]
        public Rectangle Rectangle { get; set; }

        /// <summary>
        /// Gets or sets ObjectString.
        /// </summary>
        [JsonProperty(PropertyName = "object")]
        public string Object { get; set; }

        /// <summary>
        /// Gets or sets Confidence.
        /// </summary>
        [JsonProperty(PropertyName = "confidence")]
        public float Confidence { get; set; }
    }

    /// <summary>
    /// Rectangle
    /// </summary>
    public class Rectangle
    {
        /// <summary>Gets or sets X</summary>
        [JsonProperty(PropertyName = "x")]
        public int X { get; set; }

        /// <summary>Gets or sets Y</summary>
        [JsonProperty(PropertyName = "y")]
        public int Y { get; set; }

        /// <summary>Gets or sets W</summary>
        [JsonProperty(PropertyName = "w")]
        public int W { get; set; }

        /// <summary>Gets or sets H</summary>
        [JsonProperty(PropertyName = "h")]
        public int H { get; set; }
    }

    /// <summary>
    /// ImageType
    /// </summary>
    public class ImageType
    {
        /// <summary>
        /// Gets or sets ClipArtType
        /// </summary>
        [JsonProperty(PropertyName = "clipArtType")]
        public int ClipArtType { get; set; }

        /// <summary>
        /// Gets or sets InlineDrawingType
        /// </summary>
        [JsonProperty(PropertyName = "inlineDrawingType")]
        public int InlineDrawingType { get; set; }
    }

    /// <summary>
    /// Faces
    /// </summary>
    public class Faces
    {
        /// <summary>
        /// Gets or sets Age
        /// </summary>
        [JsonProperty(PropertyName = "age")]
        public int Age { get; set; }

        /// <summary>
        /// Gets or sets Gender
        /// </summary>
        [JsonProperty(PropertyName = "gender")]
        public string Gender { get; set; }
    }

    /// <summary>
    /// Color
    /// </summary>
    public class Color
    {
        /// <summary>
        /// Gets or sets DominantColors
        /// </summary>
        public List<string> DominantColors { get; set; }

        /// <summary>
        /// Gets or sets IsBlackAndWhite
        /// </summary>
        [JsonProperty(PropertyName = "isBWImg")]
        public bool IsBlackAndWhite { get; set; }
    }

    /// <summary>
    /// These helpers assume Tags, Categories and Description.Captions are not null. A response
    /// without them throws.
    /// </summary>
    public static class ImageAnalyzerResponseExtensionMethods
    {
        /// <summary>
        /// This returns true only when every tag at or above minConfidence has a translation for
        /// the language. It is also true when no tag qualifies. For example, with tags at 0.9 and
        /// 0.4 and a threshold of 0.5, only the 0.9 tag is checked.
        /// </summary>
        public static bool HasTagTranslations(this ImageAnalyzerResponse data, double minConfidence, string language)
        {
            var result = true;

            data.Tags.Where(t => t.Confidence >= minConfidence).ToList().ForEach((tag) =>
            {
                if (tag.Translations == null || !tag.Translations.Any() || !tag.Translations.Select(t => t.Language).Contains(language))
                {
                    result = false;
                }
            });

            return result;
        }

        /// <summary>
        /// Categories are checked without a confidence threshold.
        /// </summary>
        public static bool HasCategoryTranslations(this ImageAnalyzerResponse data, string language)
        {
            var hasTranslations = true;

            data.Categories.ForEach((c) =>
            {
                if (c.Translations == null || !c.Translations.Any() || !c.Translations.Select(t => t.Language).Contains(language))
                {
                    hasTranslations = false;
                }
            });

            return hasTranslations;
        }

        /// <summary>
        /// This is the same rule as for tags: vacuously true when no caption reaches minConfidence.
        /// </summary>
        public static bool HasCaptionTranslations(this ImageAnalyzerResponse data, double minConfidence, string language)
        {
            var hasTranslations = true;

            var headers = data.Description.Captions.Where(c => c.Confidence >= minConfidence).ToList();
            headers.ForEach((caption) =>
            {
                if (caption.Translations == null || !caption.Translations.Any() || !caption.Translations.Select(t => t.Language).Contains(language))
                {
                    hasTranslations = false;
                }
            });

            return hasTranslations;
        }

        /// <summary>
        /// Only entries whose Language equals the given code exactly are used. Each translated name
        /// has its first letter upper-cased.
        /// </summary>
        public static IEnumerable<string> GetTranslatedTags(this ImageAnalyzerResponse data, double minConfidence, string language)
        {
            return data.Tags.Where(t => t.Confidence >= minConfidence && t.Translations != null && t.Translations.Any())?
                        .SelectMany(t => t.Translations.Where(tr => tr.Language == language))?
                        .SelectMany(t => t.TranslatedNames.UppercaseFirst());
        }

        /// <summary>
        /// Categories with no translations are skipped rather than failing the call.
        /// </summary>
        public static IEnumerable<string> GetTranslatedCategories(this ImageAnalyzerResponse data, string language)
        {
            return data.Categories.Where(c => c.Translations != null && c.Translations.Any())?
                .SelectMany(t => t.Translations.Where(tr => tr.Language == language))?
                .SelectMany(t => t.TranslatedNames.UppercaseFirst());
        }

        /// <summary>
        /// Captions below minConfidence or without translations give no output, so the result may
        /// be empty.
        /// </summary>
        public static IEnumerable<string> GetTranslatedCaptions(this ImageAnalyzerResponse data, double minConfidence, string language)
        {
            return data.Description.Captions.Where(c => c.Confidence >= minConfidence && c.Translations != null && c.Translations.Any())?
                                            .SelectMany(t => t.Translations.Where(tr => tr.Language == language))?
                                            .SelectMany(t => t.TranslatedNames.UppercaseFirst());
        }
    }
}
