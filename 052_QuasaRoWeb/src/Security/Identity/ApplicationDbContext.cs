/*
 * Provides the Entity Framework context for the ASP.NET Identity store of ApplicationUser, bound
 * to the "Database" connection string. The schema is changed only by Upgrade, which runs automatic
 * migrations through the configuration class below.
 */
using System.Data.Entity;
using System.Data.Entity.Migrations;
using Microsoft.AspNet.Identity.EntityFramework;

namespace QuasaRo.Web.Security.Identity
{
  public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
  {
    static ApplicationDbContext()
    {
      // A null initializer turns off database initialization, so creating a context never creates
      // or migrates tables.
      Database.SetInitializer<ApplicationDbContext>(null);
    }

    public ApplicationDbContext()
      : base("Database", throwIfV1Schema: false)
    {
    }

    public static ApplicationDbContext Create()
    {
      return new ApplicationDbContext();
    }

    public static void Upgrade()
    {
      new DbMigrator(new ApplicationDbContextMigrationsConfiguration()).Update();
    }
  }

  internal sealed class ApplicationDbContextMigrationsConfiguration : DbMigrationsConfiguration<ApplicationDbContext>
  {
    public ApplicationDbContextMigrationsConfiguration()
    {
      AutomaticMigrationsEnabled = true;
      ContextKey = typeof(ApplicationDbContext).FullName;
    }
  }
}
