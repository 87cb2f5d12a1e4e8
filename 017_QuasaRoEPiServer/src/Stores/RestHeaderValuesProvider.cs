/*
 * Supplies REST store action parameters of type IvItemRange by reading them from the request
 * headers, as the range argument of QuasaRoBrowserStore.Get. It returns null for parameters of any
 * other type.
 */
using System.Web.Mvc;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Services.Rest;

namespace QuasaRo.EPiServer.Stores
{
    [ServiceConfiguration(typeof(IRestControllerValueProvider))]
    public class RestHeaderValuesProvider : IRestControllerValueProvider
    {
        public object GetParameterValue(ControllerContext controllerContext, ParameterDescriptor parameterDescriptor)
        {
            if (!typeof(IvItemRange).IsAssignableFrom(parameterDescriptor.ParameterType))
            {
                return null;
            }

            return IvItemRange.ReadHeaderFrom(controllerContext.RequestContext.HttpContext.Request);
        }
    }
}
