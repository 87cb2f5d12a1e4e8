using System.Collections.Generic;
using System.Web.Http.Description;
using Swashbuckle.Swagger;

namespace QuasaRo.UI.Mvc.Lib.Swagger
{
    /// <summary>
    /// Lists text/plain among the produced content types of operations that return a string.
    /// </summary>
    public class PlainTextFilter : IOperationFilter
    {
        public void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription)
        {
            if (apiDescription.ResponseDescription?.DeclaredType != typeof(string))
                return;
            if (operation.produces == null)
                operation.produces = new List<string>();
            if (!operation.produces.Contains("text/plain"))
                operation.produces.Add("text/plain");
        }
    }
}
