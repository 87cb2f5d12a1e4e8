/*
 * Holds the shared state of a REST service proxy: authentication helper, API version, base
 * address, timeout and cookies. Each typed Post, Get or DELETE call goes through a replaceable
 * invoker and passes this proxy's API version. Derived proxies set BaseUri in their own
 * constructors.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Client.Authentication;
using QuasaRo.Common.Lib.Wcf;
using QuasaRo.Common.Data;

namespace QuasaRo.Client.Rest
{
	internal class ClientProxyBase : IServiceClientProxy
	{
		private IClientProxyInvoker _clientProxyInvoker;

		protected internal static readonly WebFaultDetailHelper DetailHelper;

		public IAuthTokenUtil AuthUtil { get; }

		public ApiVersion Version { get; }

		public Uri BaseUri { get; protected set; }

		public int? Timeout { get; set; }

		public IClientProxyInvoker ClientProxyInvoker
		{
			get => _clientProxyInvoker;
			set
			{
				// Assigning an invoker links it back to this proxy through its ServiceClientProxy
				// property, while a null value is stored without linking.
				_clientProxyInvoker = value;
				if (_clientProxyInvoker != null)
				{
					_clientProxyInvoker.ServiceClientProxy = this;
				}
			}
		}

		public IDictionary<string, string> Cookies { get; set; }

		static ClientProxyBase()
		{
			DetailHelper = new WebFaultDetailHelper(typeof(Common.QuasaRoException));
			DetailHelper.RegisterException(typeof(Common.License.LicenseException));
			DetailHelper.RegisterException(typeof(UnauthorizedAccessException));
		}

		protected ClientProxyBase(IAuthTokenUtil authUtil, ApiVersion version)
		{
			AuthUtil = authUtil;
			Version = version;
			// Every proxy starts with an HTTP invoker, which the setter above links to this
			// instance.
			ClientProxyInvoker = new ClientProxyHttpInvoker();
		}

		protected void Post(string name, object argument = null)
		{
			ClientProxyInvoker.Post(name, argument, typeof(void), Version);
		}

		protected T Post<T>(string name, object argument = null)
		{
			// The untyped invoker result is cast to T, so a result of another type throws here.
			return (T)ClientProxyInvoker.Post(name, argument, typeof(T), Version);
		}

		protected T Get<T>(string name)
		{
			return (T)ClientProxyInvoker.Get(name, typeof(T), Version);
		}

		protected void CallDelete(string name)
		{
			ClientProxyInvoker.Call(name, "DELETE", null, typeof(void), Version);
		}
	}
}
