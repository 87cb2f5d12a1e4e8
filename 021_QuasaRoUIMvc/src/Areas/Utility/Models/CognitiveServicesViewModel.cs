/*
 * Holds image-analyzer settings: a minimum confidence and a language chosen from a fixed list.
 */
using System.Collections.Generic;

namespace QuasaRo.UI.Mvc.Areas.Utility.Models
{
    public class CognitiveServicesViewModel
    {
        public int ImageAnalyzerMinConfidence { get; set; }
        public string ImageAnalyzerLanguage { get; set; }

        /// <summary>
        /// A new dictionary is built on each read. The empty-string entry comes first, giving a
        /// blank choice, and each code is both key and display text.
        /// </summary>
        public Dictionary<string, string> AvailableLanguages
        {
            get
            {
                return new Dictionary<string, string>
                {
                    {string.Empty, string.Empty},
                    {"en", "en"},
                    {"sv", "sv"},
                    {"nb", "nb"},
                    {"de", "de"},
                };
            }
        }
    }
}
