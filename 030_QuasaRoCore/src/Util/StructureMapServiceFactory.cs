/*
 * Resolves services from the IVObjectFactory container, either by a generic type constrained to
 * IService or by a runtime Type returned as object.
 */
using System;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Util
{
	[Serializable]
	public class StructureMapServiceFactory: ICoreServiceFactory
	{
		#region IServiceFactory Members

		public T GetService<T>() where T: IService
		{
			return IVObjectFactory.GetInstance<T>();
		}

		public object GetService( Type type )
		{
			return IVObjectFactory.GetInstance( type );
		}

		#endregion
	}
}
