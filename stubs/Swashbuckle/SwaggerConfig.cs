// Stand-in for Swashbuckle (Swashbuckle.Core), which no registry serves: the configuration API QuasaRo.UI.Mvc's
// WebApiConfig calls. No swagger document or UI is served: EnableSwagger throws NotSupportedException.
using System;
using System.Collections.Generic;
using System.Web.Http;
using System.Web.Http.Description;
using Swashbuckle.Swagger;

namespace Swashbuckle.Application
{
    public static class HttpConfigurationExtensions
    {
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration httpConfig, Action<SwaggerDocsConfig> configure = null)
        {
            throw new NotSupportedException("Swagger is not available in this build (Swashbuckle stand-in).");
        }
    }

    public class SwaggerEnabledConfiguration
    {
        public void EnableSwaggerUi(Action<object> configure = null)
        {
            throw new NotSupportedException("Swagger is not available in this build (Swashbuckle stand-in).");
        }
    }

    public class SwaggerDocsConfig
    {
        public InfoBuilder SingleApiVersion(string version, string title) { return new InfoBuilder(); }
        public OAuth2SchemeBuilder OAuth2(string name) { return new OAuth2SchemeBuilder(); }
        public void IgnoreObsoleteActions() { }
        public void GroupActionsBy(Func<ApiDescription, string> keySelector) { }
        public void OrderActionGroupsBy(IComparer<string> keyComparer) { }
        public void UseFullTypeNameInSchemaIds() { }
        public void OperationFilter<TFilter>() where TFilter : IOperationFilter, new() { }
        public void IncludeXmlComments(string filePath) { }
    }

    public class InfoBuilder
    {
        public InfoBuilder Description(string description) { return this; }
        public InfoBuilder Contact(Action<ContactBuilder> contact) { return this; }
    }

    public class ContactBuilder
    {
        public ContactBuilder Name(string name) { return this; }
        public ContactBuilder Email(string email) { return this; }
        public ContactBuilder Url(string url) { return this; }
    }

    public class OAuth2SchemeBuilder
    {
        public OAuth2SchemeBuilder Description(string description) { return this; }
        public OAuth2SchemeBuilder Flow(string flow) { return this; }
        public OAuth2SchemeBuilder AuthorizationUrl(string url) { return this; }
        public OAuth2SchemeBuilder TokenUrl(string url) { return this; }
        public OAuth2SchemeBuilder Scopes(Action<IDictionary<string, string>> configure) { return this; }
    }
}

namespace Swashbuckle.Swagger
{
    public interface IOperationFilter
    {
        void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription);
    }

    public class Operation
    {
        public IList<string> produces;
        public IList<Parameter> parameters;
    }

    public class Parameter
    {
        public string name;
        public string @in;
        public string type;
        public bool? required;
        public object @default;
    }

    public class SchemaRegistry
    {
    }
}
