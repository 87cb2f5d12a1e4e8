/*
 * Contract exposing an HttpContextBase through a single read-only Current property.
 */
using System.Web;

namespace QuasaRo.Common.Lib.Web
{
	public interface IHttpContextBaseFactory
	{
		HttpContextBase Current { get; }
	}
}
