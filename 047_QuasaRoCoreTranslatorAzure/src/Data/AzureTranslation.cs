/*
 * Types the translator's JSON response is deserialized into: each AzureTranslation holds
 * Translation entries, each with a To string and a list of Text strings.
 */
using System.Collections.Generic;

namespace QuasaRo.Core.Translator.Azure.Data
{
    [System.Serializable]
    public class AzureTranslation
    {
        public System.Collections.Generic.List<Translation> Translations { get; set; }
    }

    public class Translation
    {
        public System.Collections.Generic.List<string> Text { get; set; }

        public string To { get; set; }
    }
}
