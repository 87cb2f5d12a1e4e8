using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.Lib.Collections.Specialized;

namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// Cache that stores properties that should be the same across a specific QuasaRo installation.
    /// </summary>
    public interface IApplicationInstanceCache
    {
        /// <summary>
        /// Gets the active media analysers.
        /// </summary>
        IReadOnlyCollection<CorePluginInfo<IMediaAnalyser>> ActiveMediaAnalysers { get; }

        /// <summary>
        /// Gets the active media converters.
        /// </summary>
        IReadOnlyCollection<CorePluginInfo<IMediaConverterBase>> ActiveMediaConverters { get; }

        /// <summary>
        /// Gets the active media storages.
        /// </summary>
        IReadOnlyCollection<CorePluginInfo<IMediaStorage>> ActiveMediaStorages { get; }

        /// <summary>
        /// Creates a new connection to the cache event hub.  You must do this if you've called clear on the hub through your desired connection.
        /// The old connection is only valid only for the event handlers that you've registered so far.
        /// </summary>
        void ReconnectToCacheEventHub();

        #region Maps
        /// <summary>
        /// Gets the type registrations of plugins etc.
        /// </summary>
        BiDirectionalDictionary<int, Type> TypeRegistrations { get; }

        /// <summary>
        /// Gets the <see cref="OriginalFormat"/>.
        /// </summary>
        OriginalFormat OriginalFormat { get; }

        /// <summary>
        /// Gets a <see cref="GlobalRoleHelper"/>
        /// </summary>
        GlobalRoleHelper GlobalRoleHelper { get; }

        /// <summary>
        /// Gets all available vaults.
        /// </summary>
        /// <value>
        /// The vaults, the key in the dictionary is the id of vault.
        /// </value>
        IDictionary<int, DbVault> Vaults { get; }

        /// <summary>
        /// Gets all available publishing sources. key is src id.
        /// </summary>
        IDictionary<string, int> PublishingSources { get; }

        /// <summary>
        /// Gets the consent agreement settings.
        /// </summary>
        ConsentAgreementSettings ConsentAgreementSettings { get; }

        /// <summary>
        /// Gets the consent user agreements.
        /// </summary>
        IDictionary<IConsentUserAgreementKey, ConsentUserAgreementData> ConsentUserAgreements { get; }

        /// <summary>
        /// Gets the consent agreement mail templates.
        /// </summary>
        IDictionary<ConsentAgreementMailTemplateTypes, ConsentAgreementMailTemplate> ConsentAgreementMailTemplates { get; }

        /// <summary>
        /// Gets the client identities.
        /// </summary>
        IDictionary<string, DbClientIdentity> ClientIdentities { get; }

        /// <summary>
        /// Persists any changes in the publishing source map to the database.
        /// </summary>
        void ResetPublishingSources();
        #endregion

        #region Misc
        /// <summary>
        /// Reads an existing system format from cache if it exists otherwise creates a new one using the supplied parameters.
        /// </summary>
        T GetSystemFormat<T>(string formatHash, int formatTypeId, Func<T> createFormat) where T : MediaFormatBase;

        /// <summary>
        /// Gets the translation of a key in the given language.
        /// </summary>
        Task<string> GetTranslationAsync(string key, string lang);
        #endregion

    }
}
