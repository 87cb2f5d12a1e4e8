/*
 * Carries a client id, a PIN and a redirect URL; marked serializable.
 */
namespace QuasaRo.UI.Mvc.Models
{
    [System.Serializable]
    public class ActivateModel
    {
        public string ClientId { get; set; }
        public string Pin { get; set; }
        public string RedirectUrl { get; set; }
    }
}
