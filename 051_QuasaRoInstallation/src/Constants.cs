/*
 * Holds the default API key, which the UI wizard returns as its SDK user.
 */
namespace QuasaRo.Installation
{
    public static class Constants
    {
        public const string DefaultApiKey = "iv4sdk";
    }
}
