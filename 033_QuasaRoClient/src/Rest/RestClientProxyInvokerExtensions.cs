using System;
using QuasaRo.Common.Data;

namespace QuasaRo.Client.Rest
{
	/// <summary>
	/// Service client proxy invoker extensions
	/// </summary>
	public static class RestClientProxyInvokerExtensions
	{
		/// <summary>
		/// Invoke a post call
		/// </summary>
		[Obsolete("Use Post with version parameter")]
		public static object Post(this IRestClientProxyInvoker proxy, string name, object arg, Type returnType)
		{
			// Version 0 is passed explicitly to keep the old overload's behaviour while routing
			// through the versioned one.
			return Post(proxy, name, arg, returnType, ApiVersion.V0);
		}

		/// <summary>
		/// Invoke a post call
		/// </summary>
		public static object Post(this IRestClientProxyInvoker proxy, string name, object arg, Type returnType,
			ApiVersion version)
		{
			return proxy.Call(name, "POST", arg, returnType, version);
		}

		/// <summary>
		/// Invoke a get call
		/// </summary>
		[Obsolete("Use Get with version parameter")]
		public static object Get(this IRestClientProxyInvoker proxy, string name,
			Type returnType)
		{
			// Same as the obsolete Post: version 0 keeps the old behaviour.
			return Get(proxy, name, returnType, ApiVersion.V0);
		}

		/// <summary>
		/// Invoke a get call
		/// </summary>
		public static object Get(this IRestClientProxyInvoker proxy, string name,
			Type returnType, ApiVersion version)
		{
			// A GET never carries a body, so the argument is always null.
			return proxy.Call(name, "GET", null, returnType, version);
		}
	}
}
