/*
 * Data patch version 64 loads the web assembly by name at run time and uses reflection to call the
 * static Upgrade method on its identity database context type.
 */
using System.Globalization;
using System.Reflection;

namespace QuasaRo.Core.DataAccess.DataPatches
{
  class AspNetIdentitySupportDataPatch : IDataPatch
  {
    public int Version => 64;

    public void Apply(IDataPatchLogger logger)
    {
      var dbInitializerType = Assembly.Load("QuasaRo.Web").GetType("QuasaRo.Web.Security.Identity.ApplicationDbContext");
      const BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.Static;
      // The target is null because Upgrade is static, and no arguments are passed.
      dbInitializerType.GetMethod("Upgrade", bindingFlags).Invoke(null, bindingFlags, null, null, CultureInfo.CurrentCulture);
    }
  }
}
