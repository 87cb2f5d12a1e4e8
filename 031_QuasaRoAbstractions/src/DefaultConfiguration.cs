/*
 * Default configuration that resolves the connection string through ConnectionStringUtil and takes
 * the virtual path from the current HTTP request, falling back to "/".
 */
using System.Web;
using QuasaRo.Common.Services;

namespace QuasaRo.Abstractions
{
    public class DefaultConfiguration : IConfiguration
    {
        public string ConnectionString
        {
            get
            {
                // Tries Database, then the alternative name, and caches the first non-null result.
                // If both are missing, the lookup repeats on every read. Assigning a value
                // replaces any lookup.
                return _connectionString ?? (_connectionString = ConnectionStringUtil.GetConnectionString(PrimaryConnectionStringName) ?? ConnectionStringUtil.GetConnectionString(AlternativeConnectionStringName));
            }
            set { _connectionString = value; }
        }


        public string ApplicationVirtualPath
        {
            get
            {
                if (_applicationVirtualPath != null)
                {
                    return _applicationVirtualPath ?? "/";
                }

                // Outside a request, "/" is returned without being cached, so a later call made
                // inside a request can still read the real path.
                if (HttpContext.Current != null)
                {
                    _applicationVirtualPath = HttpContext.Current.Request.ApplicationPath;
                }

                return _applicationVirtualPath ?? "/";
            }
        }
        public const string PrimaryConnectionStringName = "Database";
        public const string AlternativeConnectionStringName = "QuasaRo.Core.DataAccess.IVContext";
        private string _connectionString;
        private string _applicationVirtualPath;
    }
}
