/*
 * Gathers the hosting environment values from AzureEnvironment into a dictionary for the license
 * layer's environment reporting, under the fixed provider name Azure. Each of the twenty-one
 * AzureEnvironment properties appears once, keyed by its own property name. The provider asks to
 * be included in activation unconditionally.
 */
using System.Collections.Generic;
using QuasaRo.Core.License;

namespace QuasaRo.Core.Azure
{
    public class AzureEnvironmentInfoProvider : IEnvironmentInfoProvider
    {
        public bool IncludeInActivation => true;
        public string Name => "Azure";

        /// <summary>
        /// Builds a new SortedDictionary on each call and reads every variable afresh. Entries are
        /// ordered by the default string comparer. Keys come from nameof, so renaming a property
        /// renames its key, and two entries with the same name would make the initializer throw.
        /// Unset string variables appear as null values, while the int and bool properties are
        /// boxed after conversion.
        /// </summary>
        public IDictionary<string, object> GetEnvironmentInfo() =>
            new SortedDictionary<string, object>
            {
                { nameof(AzureEnvironment.AppData), AzureEnvironment.AppData},
                { nameof(AzureEnvironment.NumberOfProcessors), AzureEnvironment.NumberOfProcessors},
                { nameof(AzureEnvironment.ProcessorArchitecture), AzureEnvironment.ProcessorArchitecture},
                { nameof(AzureEnvironment.ProcessorIdentifier), AzureEnvironment.ProcessorIdentifier},
                { nameof(AzureEnvironment.ProcessorLevel), AzureEnvironment.ProcessorLevel},
                { nameof(AzureEnvironment.ProcessorRevision), AzureEnvironment.ProcessorRevision},
                { nameof(AzureEnvironment.WebsiteAlwaysOnEnabled), AzureEnvironment.WebsiteAlwaysOnEnabled},
                { nameof(AzureEnvironment.WebsiteAuthEnabled), AzureEnvironment.WebsiteAuthEnabled},
                { nameof(AzureEnvironment.WebsiteComputeMode), AzureEnvironment.WebsiteComputeMode},
                { nameof(AzureEnvironment.WebsiteHostname), AzureEnvironment.WebsiteHostname},
                { nameof(AzureEnvironment.WebsiteHttploggingEnabled), AzureEnvironment.WebsiteHttploggingEnabled},
                { nameof(AzureEnvironment.WebsiteIISSiteName), AzureEnvironment.WebsiteIISSiteName},
                { nameof(AzureEnvironment.WebsiteInstanceId), AzureEnvironment.WebsiteInstanceId},
                { nameof(AzureEnvironment.WebsiteLocalcacheEnabled), AzureEnvironment.WebsiteLocalcacheEnabled},
                { nameof(AzureEnvironment.WebsiteNodeDefaultVersion), AzureEnvironment.WebsiteNodeDefaultVersion},
                { nameof(AzureEnvironment.WebsiteOwnerName), AzureEnvironment.WebsiteOwnerName},
                { nameof(AzureEnvironment.WebsiteScmSeparateStatus), AzureEnvironment.WebsiteScmSeparateStatus},
                { nameof(AzureEnvironment.WebsiteSiteName), AzureEnvironment.WebsiteSiteName},
                { nameof(AzureEnvironment.WebsiteSku), AzureEnvironment.WebsiteSku},
                { nameof(AzureEnvironment.WebsiteVolumeType), AzureEnvironment.WebsiteVolumeType},
                { nameof(AzureEnvironment.WebsocketConcurrentRequestLimit), AzureEnvironment.WebsocketConcurrentRequestLimit},
            };
    }
}
