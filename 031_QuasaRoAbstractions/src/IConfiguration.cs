/*
 * Contract for the database connection string and the application's virtual root path.
 */
namespace QuasaRo.Abstractions
{
    public interface IConfiguration
    {
        string ConnectionString { get; set; }

        string ApplicationVirtualPath { get; }
    }
}
