using System;
using System.Web.Http.Description;
using Swashbuckle.Swagger;

namespace QuasaRo.UI.Mvc.Lib.Swagger
{
    /// <summary>
    /// Gives the {apiPath} route parameter of the REST routes its default value "apiv2".
    /// </summary>
    public class ApiPathDefaultValueFilter : IOperationFilter
    {
        public void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription)
        {
            if (operation.parameters == null)
                return;
            foreach (Parameter parameter in operation.parameters)
            {
                if (string.Equals(parameter.name, "apiPath", StringComparison.OrdinalIgnoreCase))
                    parameter.@default = "apiv2";
            }
        }
    }
}
