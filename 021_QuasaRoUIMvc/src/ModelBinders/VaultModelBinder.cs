using System.IO;
using System.Web.Mvc;
using QuasaRo.UI.Mvc.Models;
using Newtonsoft.Json;

namespace QuasaRo.UI.Mvc.ModelBinders
{
    /// <summary>
    /// Binds the vault dialog's <see cref="VaultModel"/> with Json.NET: from a JSON request body,
    /// or from a form field "vault" holding the vault as JSON; other requests bind as usual.
    /// </summary>
    public class VaultModelBinder : DefaultModelBinder
    {
        public override object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            var request = controllerContext.HttpContext.Request;
            if (request.ContentType != null && request.ContentType.StartsWith("application/json"))
            {
                request.InputStream.Position = 0;
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding, true, 1024, true))
                {
                    return JsonConvert.DeserializeObject<VaultModel>(reader.ReadToEnd());
                }
            }

            var vault = bindingContext.ValueProvider.GetValue("vault");
            if (vault != null && !string.IsNullOrEmpty(vault.AttemptedValue))
            {
                return new VaultModel { Vault = JsonConvert.DeserializeObject<QuasaRo.Common.Data.Vault>(vault.AttemptedValue) };
            }

            return base.BindModel(controllerContext, bindingContext);
        }
    }
}
