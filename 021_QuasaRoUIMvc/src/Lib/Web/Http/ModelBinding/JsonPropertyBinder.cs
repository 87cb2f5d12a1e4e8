using System;
using System.Collections;
using System.Linq;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.ModelBinding;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace QuasaRo.UI.Mvc.Lib.Web.Http.ModelBinding
{
    /// <summary>
    /// Binds a model from the query string by the names its properties have in JSON
    /// ([JsonProperty], e.g. "$top"). A repeated key gives the values of an array property; for
    /// other properties the last value counts. Values convert as Json.NET converts JSON strings.
    /// </summary>
    public class JsonPropertyBinder : IModelBinder
    {
        public bool BindModel(HttpActionContext actionContext, ModelBindingContext bindingContext)
        {
            var serializer = JsonSerializer.CreateDefault();
            var contract = serializer.ContractResolver.ResolveContract(bindingContext.ModelType) as JsonObjectContract;
            if (contract == null)
            {
                return false;
            }

            var json = new JObject();
            foreach (var group in actionContext.Request.GetQueryNameValuePairs().GroupBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            {
                var property = contract.Properties.GetClosestMatchProperty(group.Key);
                if (property == null || property.Ignored)
                {
                    continue;
                }
                bool isList = property.PropertyType != typeof(string) && typeof(IEnumerable).IsAssignableFrom(property.PropertyType);
                json[property.PropertyName] = isList
                    ? (JToken)new JArray(group.Select(p => p.Value))
                    : new JValue(group.Last().Value);
            }

            try
            {
                bindingContext.Model = json.ToObject(bindingContext.ModelType, serializer);
                return true;
            }
            catch (JsonException ex)
            {
                bindingContext.ModelState.AddModelError(bindingContext.ModelName, ex.Message);
                return false;
            }
        }
    }
}
