/*
 * Creates an instance of each concrete IDataPatch in this assembly and returns the list sorted by
 * ascending Version.
 */
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Lib.Reflection;

namespace QuasaRo.Core.DataAccess.DataPatches
{
  static class DataPatchFactory
  {
    public static IList<IDataPatch> List()
    {
      // Activator.CreateInstance needs a public parameterless constructor on each patch class.
      return ReflectionUtil.FindAllConcreteImplementations<IDataPatch>(typeof(IDataPatch).Assembly)
        .Select(t => System.Activator.CreateInstance(t) as IDataPatch)
        .OrderBy(d => d?.Version)
        .ToList();
    }
  }
}
