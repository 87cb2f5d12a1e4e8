/*
 * Validator input: an event type number, plus an integer, an integer list and JSON text that all
 * default to null.
 */
namespace QuasaRo.InRiverPlugin.Common.Validation
{
    public class ValidationData
    {
        public int IvEventType { get; set; }

        public int? IntArg { get; set; } = null;

        public System.Collections.Generic.IList<int> IntListArg { get; set; } = null;

        public string Json { get; set; } = null;
    }
}
