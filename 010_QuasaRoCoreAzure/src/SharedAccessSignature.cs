namespace QuasaRo.Core.Azure
{
    /// <summary>
    /// A SAS token as the storage client makes it; ToString gives it as a query string that
    /// starts with '?', ready to append to a blob URI.
    /// </summary>
    public class SharedAccessSignature
    {
        private readonly string _value;

        public SharedAccessSignature(string sharedAccessSignature)
        {
            _value = string.IsNullOrEmpty(sharedAccessSignature) || sharedAccessSignature.StartsWith("?") ? sharedAccessSignature : "?" + sharedAccessSignature;
        }

        public override string ToString() => _value;
    }
}
