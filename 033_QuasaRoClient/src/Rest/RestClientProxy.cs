/*
 * REST invocation contracts. A public invoker calls a named service method with an argument, an
 * expected return type and an optional API version. Internal interfaces add the service proxy the
 * invoker uses, request bodies that write themselves into an HttpWebRequest, and that proxy's
 * timeout, auth token source, base URI and cookies.
 */
using System;
using System.Collections.Generic;
using System.Net;
using QuasaRo.Client.Authentication;
using QuasaRo.Common.Data;

namespace QuasaRo.Client.Rest
{
    public interface IRestClientProxyInvoker
    {
        /// <summary>
        /// Calls method with ApiVersion 
        /// </summary>
        object Call(string name, string method, object argument, Type returnType, ApiVersion version);
        
        [Obsolete("Use Call with ApiVersion parameter")]
        object Call(string name, string method, object argument, Type returnType);
    }

    /// <summary>
    /// Interfaces declared without an access modifier are internal, so this one and the two below
    /// are usable only inside the assembly.
    /// </summary>
    interface IClientProxyInvoker : IRestClientProxyInvoker
    {
        IServiceClientProxy ServiceClientProxy { get; set; }
    }

    interface IRequestContent
    {
        long? ContentLength { get; }

        string ContentType { get; }
        void WriteContent(HttpWebRequest request);
    }

    interface IServiceClientProxy
    {
        int? Timeout { get; }

        IAuthTokenUtil AuthUtil { get; }

        Uri BaseUri { get; }

        IDictionary<string, string> Cookies { get; set; }
    }
}
