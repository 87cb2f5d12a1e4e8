/*
 * Static entry point that creates a new AzureTranslatorApiHelper per call, so the connection
 * string is parsed again every time, and returns that helper's translations of the strings.
 */
using QuasaRo.Core.Translator.Azure.Data;

namespace QuasaRo.Core.Translator.Azure
{
    public class AzureTranslator
    {
        public const string ConnectionStringName = "AzureTranslator";

        public static System.Collections.Generic.List<AzureTranslation> Translate(System.Collections.Generic.List<string> toTranslate, System.Collections.Generic.IEnumerable<string> languages = null)
        {
            var apiHelper = new AzureTranslatorApiHelper();
            return apiHelper.Translate(toTranslate, languages);
        }
    }
}
