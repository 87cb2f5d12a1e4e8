/*
 * Holds one cookie as a plain name and value pair.
 */
namespace QuasaRo.Client.Rest
{
    public class CookieEchoData
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
