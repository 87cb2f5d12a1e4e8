using System;
using System.Configuration;
using System.Data.SqlClient;
using QuasaRo.Abstractions;
using Microsoft.Extensions.Logging.Abstractions;
using QuasaRo.Common.Configuration;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Web.Caching;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Cache;
using QuasaRo.Core.DataAccess;
using QuasaRo.Tests.SqlServer;
using Xunit;

// The fixtures set up the program's static container (IVObjectFactory), caches and connection strings, so test
// collections must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuasaRo.Tests.DataAccess
{
    /// <summary>
    /// An empty database on the SQL Server stand-in, brought to the latest version by the program's own
    /// DatabaseSchemeUpdater, with the container set up as the core service host does it.
    /// </summary>
    public sealed class DataAccessFixture : IDisposable
    {
        readonly SqlServerFixture _server = new SqlServerFixture();

        public string ConnectionString => _server.ConnectionString;

        public bool Updated { get; }

        static bool _efConfigured;

        /// <summary>One EF configuration per process: the data access's own, set before any context is used.</summary>
        public static void UseCoreEfConfiguration()
        {
            lock (typeof(DataAccessFixture))
            {
                if (_efConfigured) return;
                System.Data.Entity.DbConfiguration.SetConfiguration(new QuasaRo.Core.DataAccess.IVConfiguration());
                _efConfigured = true;
            }
        }

        public DataAccessFixture()
        {
            UseCoreEfConfiguration();
            try
            {
                // the application's "Database" connection string (the identity tables' context reads it by name too)
                ConfigurationManager.ConnectionStrings.Remove(DefaultConfiguration.PrimaryConnectionStringName);
                ConfigurationManager.ConnectionStrings.Add(new ConnectionStringSettings(DefaultConfiguration.PrimaryConnectionStringName, _server.ConnectionString, "System.Data.SqlClient"));
                // what the host registers when no other object cache is configured
                IVObjectFactory.Initialize(x =>
                {
                    x.For<IConfiguration>().Use(new DefaultConfiguration());
                    x.For<IObjectCache>().Use(HttpRuntimeObjectCache.Default);
                    x.For<IInProcessObjectCache>().Use(HttpRuntimeObjectCache.Default);
                });
                MicroCacheFactory.Instance = new MicroCache(new MicroCacheOptions(), NullLogger<MicroCache>.Instance);
                new DataAccessContainerConfigurator().ConfigureContainer(IVObjectFactory.Container);
                Updated = DatabaseSchemeUpdater.UpdateDatabaseScheme();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public object Scalar(string sql, params SqlParameter[] parameters)
        {
            using (var c = new SqlConnection(ConnectionString))
            using (var cmd = new SqlCommand(sql, c))
            {
                cmd.Parameters.AddRange(parameters);
                c.Open();
                return cmd.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            ConfigurationManager.ConnectionStrings.Remove(DefaultConfiguration.PrimaryConnectionStringName);
            IVObjectFactory.Dispose();
            _server.Dispose();
        }
    }

    [CollectionDefinition("DataAccess")]
    public class DataAccessCollection : ICollectionFixture<DataAccessFixture>
    {
    }
}
