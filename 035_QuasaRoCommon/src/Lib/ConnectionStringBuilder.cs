using System.Data.Common;

namespace QuasaRo.Common.Lib
{
    /// <summary>
    /// Reads and writes the "key=value;key=value" pairs of a connection string (search service,
    /// security manager ...). Keys are case-insensitive; a missing key reads as null.
    /// </summary>
    public class ConnectionStringBuilder
    {
        private readonly DbConnectionStringBuilder _builder = new DbConnectionStringBuilder();

        public ConnectionStringBuilder(string connectionString)
        {
            _builder.ConnectionString = connectionString;
        }

        /// <summary>
        /// Setting null removes the key.
        /// </summary>
        public string this[string key]
        {
            get => _builder.TryGetValue(key, out var value) ? value?.ToString() : null;
            set
            {
                if (value == null)
                {
                    _builder.Remove(key);
                }
                else
                {
                    _builder[key] = value;
                }
            }
        }

        public override string ToString()
        {
            return _builder.ConnectionString;
        }
    }
}
