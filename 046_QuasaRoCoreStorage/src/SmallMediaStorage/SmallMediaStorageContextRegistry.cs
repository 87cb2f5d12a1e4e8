/*
 * Registers SmallMediaStorageContext with StructureMap, passing each instance the connection name
 * that ConnectionStringUtil resolves for the IVContext key once, when this registry is
 * constructed.
 */
using QuasaRo.Common.Lib.Configuration;
using StructureMap;

namespace QuasaRo.Core.Storage.SmallMediaStorage {
	[System.CLSCompliant(false)]
	public class SmallMediaStorageContextRegistry : Registry {
		public SmallMediaStorageContextRegistry() {
			string connectionName = ConnectionStringUtil.FindConnectionNameForContextAndHost("QuasaRo.Core.DataAccess.IVContext");
			For<SmallMediaStorageContext>().Use<SmallMediaStorageContext>()
				.Ctor<string>()
				.Is(connectionName);
		}	
	}
}
