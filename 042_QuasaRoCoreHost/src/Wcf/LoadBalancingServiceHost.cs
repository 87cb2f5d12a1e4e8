/*
 * Hosts LoadBalancingService in WCF, taking its service settings from the application's own config
 * file and only when load balancing is enabled. The constructor may register a certificate
 * callback for load-balancing peers. The ApplyConfiguration override picks one matching service
 * element, loads it into the host's description, and then gives every operation of every endpoint
 * the load-balancing data contract resolver.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Description;
using QuasaRo.Common.Lib.Logging;
using QuasaRo.Core.Configuration;

namespace QuasaRo.Core.Host.Wcf
{
    /// <summary>
    /// This host is created by wcf service factory
    /// </summary>
    public class LoadBalancingServiceHost : System.ServiceModel.ServiceHost
    {
        /// <summary>
        /// Matched as a suffix of the service element name, so a namespace-qualified name such as
        /// "X.LoadBalancingService" also matches.
        /// </summary>
        internal const string ServiceName = "LoadBalancingService";


        public LoadBalancingServiceHost(params Uri[] baseAddresses) :
            base(typeof(LoadBalancingService), baseAddresses)
        {
            // Workaround for, which arises because this service will talk with services which doesn't exist at startup time,
            // since this services initiates call to client endpoints. this leads to null server certificate callback since 
            // we depend on static registration. Only the load-balancing peers (the client endpoints of the
            // load-balancing contract, which the proxies are made from) skip validation.
            if (CoreConfigurationSection.Instance.LoadBalancingDisableCertificateValidation)
            {
                Log.Debug("!!Server certificate validation inactivated for load-balancing peers!!");
                var peers = ((System.ServiceModel.Configuration.ClientSection)System.Configuration.ConfigurationManager.GetSection("system.serviceModel/client")).Endpoints
                    .Cast<System.ServiceModel.Configuration.ChannelEndpointElement>()
                    .Where(e => e.Contract.EndsWith(nameof(ILoadBalancingService)) && e.Address != null && e.Address.IsAbsoluteUri)
                    .Select(e => e.Address.GetLeftPart(UriPartial.Authority)).ToList();
                // Registered on the static ServicePointManager, so it covers HTTPS requests across
                // the whole AppDomain, and each host constructed adds one more handler. A
                // certificate with no policy errors passes; otherwise it passes only if the
                // request's authority matches a peer, ignoring case.
                ServicePointManager.ServerCertificateValidationCallback +=
                    (sender, certificate, chain, errors) => errors == SslPolicyErrors.None ||
                        sender is HttpWebRequest request && peers.Contains(request.RequestUri.GetLeftPart(UriPartial.Authority), StringComparer.OrdinalIgnoreCase);
            }
        }
        /// <summary>
        /// Apply services from wcf config file to the host.
        /// </summary>
        protected override void ApplyConfiguration()
        {
            // The base method is not called, so the host's services and endpoints come only from
            // ConfigWcfService.
            ConfigWcfService();
        }
       
        private void ConfigWcfService()
        {
            // When load balancing is disabled, nothing is loaded and the host gets no configured
            // endpoints.
            if (!CoreConfigurationSection.Instance.LoadBalancingEnabled)
                return;
            var section = System.ServiceModel.Configuration.ServiceModelSectionGroup.GetSectionGroup(
                System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(new System.Configuration.ExeConfigurationFileMap { ExeConfigFilename = GetWcfConfigFile() }, System.Configuration.ConfigurationUserLevel.None));
            if (section == null)
            {
                throw new System.Configuration.ConfigurationErrorsException("Cannot find system.serviceModel section in configuration file");
            }
            foreach (System.ServiceModel.Configuration.ServiceElement se in section.Services.Services)
            {
                if (se.Name.EndsWith(ServiceName))
                {
                    // The element is renamed to this host's configuration name before it is
                    // loaded, so it matches the description. Only the first matching element is
                    // used.
                    se.Name = Description.ConfigurationName;
                    LoadConfigurationSection(se);     
                    AddSerializerBehavior();
                    return;
                }
            }
        }

        private void AddSerializerBehavior()
        {
            foreach (var d in Description.Endpoints)
            {
                foreach (var o in d.Contract.Operations)
                {
                    Log.Debug("Adding serializer behavior for " + d.Address + ", " + o.Name);
                    DataContractSerializerOperationBehavior wh = 
                        o.Behaviors.Find<DataContractSerializerOperationBehavior>();
                    if(wh == null)
                    {
                        wh = new DataContractSerializerOperationBehavior(o);
                        o.Behaviors.Add(wh);
                    }
                    // The resolver is set even when the behavior already existed, replacing any
                    // earlier resolver.
                    wh.DataContractResolver = new LoadBalancingServiceDataContractResolver();
                }
            }
        }

        private static string GetWcfConfigFile()
        {
            // This is the current AppDomain's config file, opened as a mapped exe configuration.
            return AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(LoadBalancingServiceHost));
    }
}
