/*
 * Entity Framework context for the SmallMediaContents table, mapped by SmallMediaContentMap.
 * CreateContext joins the current CoreTransaction when one exists. It builds the context over that
 * transaction's connection and enlists in its database transaction. Without a transaction
 * connection, it opens a new context from the configured connection string.
 */
using System.Data.Common;
using System.Data.Entity;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Lib;
using QuasaRo.Core.Storage.SmallMediaStorage.Mapping;
using QuasaRo.Core.Transactions;

namespace QuasaRo.Core.Storage.SmallMediaStorage
{
    public class SmallMediaStorageContext : DbContext
    {
        static SmallMediaStorageContext()
        {
            // With a null initializer, Entity Framework neither creates nor migrates the database
            // for this context, so the table must already exist.
            Database.SetInitializer<SmallMediaStorageContext>(null);
        }

        public SmallMediaStorageContext()
            : base(IVObjectFactory.GetInstance<IConfiguration>().ConnectionString)
        { }

        public SmallMediaStorageContext(string nameOrConnectionString)
            : base(nameOrConnectionString)
        { }

        public SmallMediaStorageContext(DbConnection conn, bool contextOwnsConnection = true)
            : base(conn, contextOwnsConnection) { }

        public DbSet<SmallMediaContent> SmallMediaContents { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Configurations.Add(new SmallMediaContentMap());
        }

        public static SmallMediaStorageContext CreateContext()
        {
            var transaction = Context<CoreTransaction>.CurrentInstanceOrDefault();
            var conn = transaction?.GetConnection();
            // create context from transaction
            if (conn != null)
            {
                // The false argument means disposing the context leaves the shared connection open
                // for the transaction's other work.
                var context = new SmallMediaStorageContext(conn, false);
                // reuse transaction
                var tx = transaction.GetTransaction();
                // A connection with no active database transaction is still reused, and statements
                // then run without enlisting in any transaction.
                if (tx != null)
                    context.Database.UseTransaction(tx);
                return context;
            }

            // create nonspecific context
            return new SmallMediaStorageContext();
        }

    }
}
