using System;
using System.Linq;
using System.Web.Http.Description;
using Swashbuckle.Swagger;

namespace QuasaRo.UI.Mvc.Lib.Swagger
{
    /// <summary>
    /// Marks the parameters bound from the URI that are not part of the route template as query parameters.
    /// </summary>
    public class QueryParameterFilter : IOperationFilter
    {
        public void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription)
        {
            if (operation.parameters == null)
                return;
            string template = apiDescription.RelativePath ?? string.Empty;
            foreach (ApiParameterDescription description in apiDescription.ParameterDescriptions.Where(p => p.Source == ApiParameterSource.FromUri))
            {
                if (template.IndexOf("{" + description.Name + "}", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                Parameter parameter = operation.parameters.FirstOrDefault(p => string.Equals(p.name, description.Name, StringComparison.OrdinalIgnoreCase));
                if (parameter != null)
                    parameter.@in = "query";
            }
        }
    }
}
