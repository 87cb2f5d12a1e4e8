/*
 * StructureMap registry that makes the container build IVContext with a connection name looked up
 * from IVContext's full type name. The lookup and its debug log run once, when the registry is
 * constructed, not each time a context is resolved.
 */
using System;
using QuasaRo.Common.Lib.Configuration;
using QuasaRo.Common.Lib.Logging;
using QuasaRo.Core.DataAccess;
using StructureMap;

namespace QuasaRo.Core.DataAccess
{
    [CLSCompliant(false)]
    public class IVContextRegistry : Registry
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (IVContextRegistry));


        public IVContextRegistry()
        {
            string connectionName =
                ConnectionStringUtil.FindConnectionNameForContextAndHost(typeof (IVContext).FullName);
            Log.Debug(string.Format("Using connection name '{0}'", connectionName));
            
            For<IVContext>().Use<IVContext>().Ctor<string>().Is(connectionName);
        }
    }
}
