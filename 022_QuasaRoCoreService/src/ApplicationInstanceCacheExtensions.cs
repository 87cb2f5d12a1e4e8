/*
 * Extension methods that read entities out of an IApplicationInstanceCache and turn them into
 * service-level objects: vaults, vault metadata definitions, publishing sources, consent mail
 * templates, translations and client identities. Most methods only read the cache's dictionaries
 * and return null or a default when a key is absent. EnsurePublishingSource is the one path that
 * writes: on a cache miss it asks IPublishedMediaContentRepository for the id and then resets the
 * cache's publishing-source map. Both GetCorePublishInfo overloads build on
 * EnsurePublishingSource, and GetClientIdentity builds on GetDbClientIdentity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;

namespace QuasaRo.Core.Service
{
    public static class ApplicationInstanceCacheExtensions
    {
        public static Vault GetVault(this IApplicationInstanceCache app, int id, bool populateMetadataDefinitions, bool populateAccessList)
        {
            // An unknown id yields null rather than an exception; the two flags are passed
            // straight through to ToVault.
            if (!app.Vaults.ContainsKey(id)) return null;
            return app.Vaults[id].ToVault(populateMetadataDefinitions, populateAccessList);
        }

        public static IList<Vault> GetVaults(this IApplicationInstanceCache app, bool populateMetadataDefinitions, bool populateAccessList)
        {
            // Vaults are ordered by Name before conversion, so callers get an alphabetical list
            // whatever the dictionary order is.
            return
                app.Vaults.Values
                    .OrderBy(v => v.Name)
                    .Select(v => v.ToVault(populateMetadataDefinitions, populateAccessList))
                    .ToList();
        }

        public static IList<DbVaultMetadataDefinition> GetVaultMetadataDefinitions(
            this IApplicationInstanceCache app,
            IEnumerable<int> vaultIds)
        {
            var defs = new List<DbVaultMetadataDefinition>();
            // Ids missing from the cache are skipped silently, a repeated id adds its definitions
            // again, and the result follows the order of vaultIds.
            foreach (var id in vaultIds)
            {
                if (app.Vaults.ContainsKey(id))
                {
                    var vault = app.Vaults[id];
                    defs.AddRange(vault.MetadataDefinitions);
                }
            }
            return defs;
        }

        public static int EnsurePublishingSource(this IApplicationInstanceCache app, string publishingIdentifier)
        {
            // The cache is keyed by the unified identifier, while the repository call below
            // receives the identifier as passed in.
            var unifiedPublishingIdentifier = PublishingSourceUtil.UnifyIdentifier(publishingIdentifier);
            if (app.PublishingSources.ContainsKey(unifiedPublishingIdentifier))
                return app.PublishingSources[unifiedPublishingIdentifier];

            var publishedMediaContentRepository = IVObjectFactory.GetInstance<IPublishedMediaContentRepository>();
            var id = publishedMediaContentRepository.EnsurePublishingSource(publishingIdentifier);

            // On a miss the map is reset after the repository call, and the id from the repository
            // is returned directly instead of being re-read from the cache.
            app.ResetPublishingSources();

            return id;
        }

        public static CorePublishInfo GetCorePublishInfo(this IApplicationInstanceCache app, PublishInfo publishInfo)
        {
            // Returns null for PublishInfo.Empty; for anything else the publishing source is
            // looked up or created as a side effect.
            if (publishInfo == PublishInfo.Empty) return null;
            return new CorePublishInfo
            {
                PublishDetails = publishInfo.PublishDetails,
                PublishingSourceId = EnsurePublishingSource(app, publishInfo.PublishIdentifier)
            };
        }

        public static CorePublishInfo GetCorePublishInfo(this IApplicationInstanceCache app, string publishIdentifier)
        {
            // Null, empty or whitespace identifiers give null without touching the cache or the
            // repository.
            if (string.IsNullOrWhiteSpace(publishIdentifier)) return null;
            return new CorePublishInfo
            {
                PublishingSourceId = EnsurePublishingSource(app, publishIdentifier)
            };
        }

        public static ConsentAgreementMailTemplate GetConsentAgreementMailTemplate(
            this IApplicationInstanceCache app,
            ConsentAgreementMailTemplateTypes type)
        {
            var templates = app.ConsentAgreementMailTemplates;
            // Falls back to the default template when the map is null, lacks the type, or holds
            // null for it.
            if (templates == null || !templates.ContainsKey(type) || templates[type] == null)
            {
                return ConsentAgreementMailTemplateUtil.GetDefaultMailTemplate(type, null);
            }
            return templates[type];
        }

        public static async Task<string> TranslateAsync(this IApplicationInstanceCache app, string key, string defaultValue = null)
        {
            // Lookup order is the current UI language, then "en", then defaultValue; e.g. culture
            // de-DE tries "de", then "en". An empty translation counts as missing.
            var lang = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            var translation = await app.GetTranslationAsync(key, lang);
            if (!string.IsNullOrEmpty(translation)) return translation;
            // Avoids a second identical lookup when the UI language is already English.
            if (lang != "en")
            {
                translation = await app.GetTranslationAsync(key, "en");
                if (!string.IsNullOrEmpty(translation)) return translation;
            }
            return defaultValue;
        }

        public static ClientIdentity GetClientIdentity(this IApplicationInstanceCache app, string clientId)
        {
            return app.GetDbClientIdentity(clientId)?.ToClientIdentity();
        }

        public static DbClientIdentity GetDbClientIdentity(this IApplicationInstanceCache app, string clientId)
        {
            if (app.ClientIdentities.ContainsKey(clientId)) return app.ClientIdentities[clientId];
            return null;
        }

        public static IList<ClientIdentity> GetClientIdentities(this IApplicationInstanceCache app)
        {
            return app.ClientIdentities.Values.ToList().Select(c => c.ToClientIdentity()).ToList();
        }
    }
}
