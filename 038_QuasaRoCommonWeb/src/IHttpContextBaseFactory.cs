/*
 * Supplies the current request's HttpContextBase to callers through an abstraction.
 */
using System.Web;

namespace QuasaRo.Common.Web
{
    public interface IHttpContextBaseFactory
    {
        HttpContextBase Current { get; }
    }
}
