/*
 * Configures the Web API pipeline at startup: an OAuth host-authentication filter, attribute
 * routes, an extra exception logger, query-string switching between JSON and XML, and shared JSON
 * serializer settings. When the resolved UI options turn it on, it also sets up Swagger docs and
 * the Swagger UI. Register reads those options from QuasaRoHostUtil.Services, so that service
 * provider must be built before Register runs. ConfigureJsonSerializerSettings changes the
 * settings object it is given in place.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Web.Http;
using QuasaRo.Core.Common.Extensions.DependencyInjection;
using QuasaRo.UI.Mvc.Configuration;
using QuasaRo.UI.Mvc.Lib.Swagger;
using QuasaRo.Web.Http.ExceptionHandling;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Swashbuckle.Application;


namespace QuasaRo.UI.Mvc
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Web API configuration and services
            // Web API routes
            config.Filters.Add(new HostAuthenticationFilter(Microsoft.Owin.Security.OAuth.OAuthDefaults.AuthenticationType));
            
            // Routes come only from attributes on controllers and actions, because no
            // convention-based route is mapped here.
            config.MapHttpAttributeRoutes();

            // Services.Add adds this logger next to any already registered IExceptionLogger and
            // does not replace them.
            config.Services.Add(typeof(System.Web.Http.ExceptionHandling.IExceptionLogger), new WebApiExceptionLogger());

            // A request such as ?type=json gets a JSON response whatever its Accept header says,
            // and ?type=xml on the next line gets text/xml.
            config.Formatters.JsonFormatter.MediaTypeMappings.Add(new QueryStringMapping("type", "json", new MediaTypeHeaderValue("application/json")));
            config.Formatters.XmlFormatter.MediaTypeMappings.Add(new QueryStringMapping("type", "xml", new MediaTypeHeaderValue("text/xml")));
            ConfigureJsonSerializerSettings(config.Formatters.JsonFormatter.SerializerSettings);

            // GetRequiredService throws if the options are not registered, so a missing
            // registration fails startup here rather than quietly leaving Swagger off.
            QuasaRoUiCommonOptions uiOptions = QuasaRoHostUtil.Services.GetRequiredService<Microsoft.Extensions.Options.IOptions<QuasaRoUiCommonOptions>>()?.Value;

            // Comparing with true makes null options or a null flag count as disabled.
            if (uiOptions?.EnableSwagger == true)
            {
                config.EnableSwagger(c =>
                {
                    c.SingleApiVersion("v2", "QuasaRo REST Api")
                        .Description("API for accessing QuasaRo resources. Uses OAuth2 for authentication.")
                        .Contact(cc => cc.Name("Valnomex").Email("support@valnomex.example").Url("https://product.quasaro.example/doc"));


                    c.OAuth2("oauth2")
                        .Description("OAuth2 using code grant flow")
                        .Flow("accessCode")
                        .AuthorizationUrl("https://quasaro.local/oauth/authorize")
                        .TokenUrl("https://quasaro.local/apiv2/oauth/token")
                        .Scopes(s =>
                        {
                            s.Add("test", "test");
                        });



                    c.IgnoreObsoleteActions();
                    // Example: "/{apiPath}/users/5" is trimmed to "{apiPath}/users/5", loses its
                    // prefix to become "users/5", and is cut at the first slash, giving the group
                    // "users". A path with no slash is kept whole.
                    c.GroupActionsBy((apiDesc) =>
                    {
                        string group = apiDesc.RelativePath;
                        group = group.Trim(new char[] { '/' });
                        const string apipath = @"{apiPath}/";
                        if (group.StartsWith(apipath)) {
                            group = group.Substring(apipath.Length);
                        }
                        var indexOfSeparator = group.IndexOf('/');
                        if (indexOfSeparator > 0)
                        {
                            group = group.Substring(0, indexOfSeparator);
                        }
                        return group;
                    });
                    // Action groups are sorted by name, ignoring case.
                    c.OrderActionGroupsBy(StringComparer.InvariantCultureIgnoreCase);
                    // Full type names keep schema ids distinct for classes that share a name but
                    // live in different namespaces.
                    c.UseFullTypeNameInSchemaIds();
                    c.OperationFilter<ApiPathDefaultValueFilter>();
                    c.OperationFilter<PlainTextFilter>();
                    c.OperationFilter<QueryParameterFilter>();

                    string xmlDocPath = Path.Combine(AppContext.BaseDirectory, @"bin\QuasaRo.UI.Mvc.xml");
                    c.IncludeXmlComments(xmlDocPath);
                }).EnableSwaggerUi();
            }


        }

        internal static void ConfigureJsonSerializerSettings(JsonSerializerSettings jsonSerializerSettings)
        {

            jsonSerializerSettings.Formatting = Formatting.Indented;
            // With Auto, a $type property is written only when the runtime type differs from the
            // declared type, and $type on incoming JSON is resolved through the binder set next.
            jsonSerializerSettings.TypeNameHandling = TypeNameHandling.Auto;
            jsonSerializerSettings.SerializationBinder = new QuasaRo.Common.Serialization.QuasaRoTypeBinder("request data");
            jsonSerializerSettings.TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple;
            jsonSerializerSettings.NullValueHandling = NullValueHandling.Ignore;
            // IgnoreAndPopulate leaves default values out of output, and on input fills missing
            // members with their DefaultValue attribute values.
            jsonSerializerSettings.DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate;

            jsonSerializerSettings.Converters.Add(new PublishInfoConverter());
            jsonSerializerSettings.Converters.Add(new MediaItemFilterConverter());

            // Serializable attribute will prevent some internal types from being serialized.
            // Instead of modifying many types, this one line will do. 
            ((Newtonsoft.Json.Serialization.DefaultContractResolver)jsonSerializerSettings.ContractResolver).IgnoreSerializableAttribute = true;

        }
    }
}
