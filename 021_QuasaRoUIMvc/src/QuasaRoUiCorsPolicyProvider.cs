/*
 * Turns the configured CORS options into one fixed CORS policy for OWIN. The constructor fills the
 * policy once from semicolon-separated option strings. GetCorsPolicyAsync returns that same policy
 * for every request, and GenerateCorsOptions wraps this provider in CorsOptions for the CORS
 * middleware.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Cors;
using QuasaRo.UI.Mvc.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.Owin;
using Microsoft.Owin.Cors;

namespace QuasaRo.UI.Mvc
{
    public class QuasaRoUiCorsPolicyProvider : ICorsPolicyProvider
    {
        private readonly CorsPolicy _policy;
        public QuasaRoUiCorsPolicyProvider(IOptions<QuasaRoUiCorsOptions> options)
        {
            // A null Value falls back to default options.
            var corsOptions = options.Value ?? new QuasaRoUiCorsOptions();
            _policy = new CorsPolicy
            {
                SupportsCredentials = corsOptions.SupportsCredentials
            };
            SetList(corsOptions.AllowedOrigins, _policy.Origins, ()=> _policy.AllowAnyOrigin = true);
            SetList(corsOptions.AllowedHeaders, _policy.Headers, () => _policy.AllowAnyHeader = true);
            SetList(corsOptions.AllowedMethods, _policy.Methods, () => _policy.AllowAnyMethod = true);
            SetList(corsOptions.ExposedHeaders, _policy.ExposedHeaders);
        }

        /// <summary>
        /// Example: "GET;POST" adds GET and POST to Methods. A null, empty or whitespace value adds
        /// nothing and runs allowAllAction instead, so origins, headers and methods become
        /// allow-any while exposed headers stay empty. Entries are not trimmed, and empty entries
        /// are kept.
        /// </summary>
        private static void SetList(string value, ICollection<string> list, Action allowAllAction = null)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                allowAllAction?.Invoke();
            }
            else
            {
                foreach (var s in value.Split(';'))
                {
                    list.Add(s);
                }
            }
        }
        public Task<CorsPolicy> GetCorsPolicyAsync(IOwinRequest request)
        {
            return Task.FromResult(_policy);
        }

        public CorsOptions GenerateCorsOptions()
        {
            return new CorsOptions
            {
                PolicyProvider = this
            };
        }
    }
}
