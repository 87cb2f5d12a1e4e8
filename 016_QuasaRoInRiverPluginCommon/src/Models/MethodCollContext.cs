/*
 * Collects errors for one operation and reports a single outcome: the first recorded error, or an
 * OK result carrying the success message given at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace QuasaRo.InRiverPlugin.Common.Models
{
    public class MethodResult
    {
        [JsonProperty(PropertyName = "status", Required = Required.Always)]
        public string Status { get; set; }

        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }
    }

    public class MethodCallContext : IDisposable
    {
        public List<MethodResult> Errors=new List<MethodResult>();


        /// <summary>
        /// Only the first error is reported and later ones stay in Errors. A new OK result is built
        /// on each read.
        /// </summary>
        public MethodResult MethodResult => Errors.Any() ? Errors.First() : new MethodResult {Status = "OK", Message = _okMessage};

        private readonly string _okMessage; 
        public MethodCallContext(string successMessage)
        {
            _okMessage = successMessage;
        }

        public void Dispose()
        {
            Errors = null;
        }
    }
}
