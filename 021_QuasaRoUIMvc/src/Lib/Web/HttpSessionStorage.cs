/*
 * Reads and writes values by key in the current ASP.NET request's session, through one lazily
 * created shared instance.
 */
using System.Web;

namespace QuasaRo.UI.Mvc.Lib.Web
{
	public class HttpSessionStorage : ISessionStorage
	{
		private static HttpSessionStorage _instance;

		internal static HttpSessionStorage Instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = new HttpSessionStorage();
				}
				return _instance;
			}
		}

		/// <summary>
		/// Private, so the Instance property is the only way to get an object.
		/// </summary>
		private HttpSessionStorage()
		{
		}

		public object Get(string key)
		{
			// This works only while a request with session state is being handled, because it goes
			// through HttpContext.Current.
			return HttpContext.Current.Session[key];
		}

		public void Put(string key, object value)
		{
			HttpContext.Current.Session[key] = value;
		}
	}
}
