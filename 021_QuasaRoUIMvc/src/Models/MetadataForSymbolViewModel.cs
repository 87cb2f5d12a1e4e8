/*
 * Holds a name, an untyped value and a symbol key.
 */
namespace QuasaRo.UI.Mvc.Models
{
    public class MetadataForSymbolViewModel
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public string SymbolKey { get; set; }
    }
}
