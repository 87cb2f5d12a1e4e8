/*
 * Wraps classes or interface implementations in Castle DynamicProxy proxies whose calls pass
 * through DependencyMethodLoggerInterceptor, so each non-getter call is reported as a dependency
 * of the given profiling type. Class proxies intercept only virtual members.
 */
using Castle.DynamicProxy;

namespace QuasaRo.Core.Telemetry
{
	public static class DependencyLoggerFactory
	{
		private static readonly ProxyGenerator Generator = new ProxyGenerator();

		public static T MakeLoggingProxy<T>(string profilingType) where T : class
		{
			return Generator.CreateClassProxy<T>(new DependencyMethodLoggerInterceptor(profilingType));
		}

		public static object MakeLoggingProxy(System.Type concreteType, string profilingType)
		{
			return Generator.CreateClassProxy(concreteType, new DependencyMethodLoggerInterceptor(profilingType));
		}

		public static T CreateInterfaceProxy<T>(object instance, string profilingType)
		{
			return (T)Generator.CreateInterfaceProxyWithTarget(typeof(T), instance, new DependencyMethodLoggerInterceptor(profilingType));
		}
	}
}
