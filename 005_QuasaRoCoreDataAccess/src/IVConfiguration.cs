/*
 * Sets up Entity Framework so SQL Server connections use the Azure retrying execution strategy.
 */
using System.Data.Entity;
using System.Data.Entity.SqlServer;

namespace QuasaRo.Core.DataAccess
{
    public class IVConfiguration : DbConfiguration
    {
        public IVConfiguration()
        {
            SetExecutionStrategy("System.Data.SqlClient", () => new SqlAzureExecutionStrategy());
        }
    }
}
