using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using QuasaRo.Client.Configuration;
using QuasaRo.Client.Rest;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Tests.Client;
using QuasaRo.UI.Mvc.Controllers.ApiV2;
using Xunit;

namespace QuasaRo.Tests.Web
{
    public class ServiceControllerTests
    {
        /// <summary>
        /// Each operation the SDK's service proxies send (method and URL, taken off the wire) selects
        /// an action of the web app's REST controllers that hands it to the core service of the
        /// proxy's interface under the same method.
        /// </summary>
        [Fact]
        public void EverySdkServiceOperationSelectsTheControllerActionOfItsCoreService()
        {
            var config = new HttpConfiguration();
            config.Services.Replace(typeof(IAssembliesResolver), new AssembliesOf(typeof(MediaServiceController).Assembly));
            config.MapHttpAttributeRoutes();
            config.EnsureInitialized();
            var failures = new List<string>();
            using (var api = new FakeApi())
            {
                api.Handler = (path, body) => (204, "");
                var factory = new HttpRestClientChannelFactory(new QuasaRoClientOptions
                {
                    ApiUrl = new Uri(api.Url + "apiv2/"),
                    SdkUser = new CredentialsOptions { Username = "sdk", Password = "secret" },
                });
                var proxyTypes = typeof(HttpRestClientChannelFactory).Assembly.GetTypes()
                    .Where(t => t.Name.EndsWith("ServiceClientProxy") && t.BaseType?.Name == "ServiceClientProxyBase");
                foreach (var service in proxyTypes.Select(t => t.GetInterfaces().Single(i => i != typeof(IService) && typeof(IService).IsAssignableFrom(i))))
                {
                    var proxy = typeof(HttpRestClientChannelFactory).GetMethod("CreateChannel").MakeGenericMethod(service).Invoke(factory, null);
                    foreach (var operation in service.GetMethods())
                    {
                        api.Requests.Clear();
                        try { operation.Invoke(proxy, operation.GetParameters().Select(p => ArgumentFor(p.ParameterType)).ToArray()); }
                        catch (TargetInvocationException) { /* answers carry no body: only the request matters */ }
                        var sent = api.Requests.Last(r => !r.Path.StartsWith("/apiv2/oauth/"));
                        var request = new HttpRequestMessage(new HttpMethod(sent.Method), "http://127.0.0.1" + sent.Path);
                        var routeData = config.Routes.GetRouteData(request);
                        if (routeData == null)
                        {
                            failures.Add($"{service.Name}.{operation.Name}: no route for {sent.Method} {sent.Path}");
                            continue;
                        }
                        request.SetConfiguration(config);
                        request.SetRouteData(routeData);
                        var controller = new DefaultHttpControllerSelector(config).SelectController(request);
                        var action = (ReflectedHttpActionDescriptor)new ApiControllerActionSelector().SelectAction(
                            new HttpControllerContext(config, routeData, request) { ControllerDescriptor = controller });
                        var coreService = controller.ControllerType.GetField("_service", BindingFlags.Instance | BindingFlags.NonPublic)?.FieldType;
                        if (coreService != service || action.MethodInfo.Name != operation.Name.Replace("get_", "Get"))
                        {
                            failures.Add($"{service.Name}.{operation.Name}: {sent.Method} {sent.Path} selects {controller.ControllerName}.{action.MethodInfo.Name} on {coreService?.Name}");
                        }
                    }
                }
            }
            Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
        }

        private static object ArgumentFor(Type type)
        {
            if (type == typeof(string)) return "x";
            if (type == typeof(Stream)) return new MemoryStream(new byte[] { 1 });
            if (type == typeof(AuxiliaryContent)) return new AuxiliaryContent { Key = "k", Data = new byte[] { 1 } };
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        private class AssembliesOf : IAssembliesResolver
        {
            private readonly Assembly _assembly;
            public AssembliesOf(Assembly assembly) { _assembly = assembly; }
            public ICollection<Assembly> GetAssemblies() => new[] { _assembly };
        }
    }
}
