/*
 * Holds the endpoint, API key and region settings used for translator calls.
 */
namespace QuasaRo.Core.Translator.Azure
{
    public class AzureTranslatorApiConfiguration
    {
        public string Endpoint { set; get; }
        public string ApiKey { set; get; }
        public string Region { get; set; }
    }
}
