/*
 * Entity Framework 6 context for the QuasaRo core database. It registers the entity sets and their
 * mapping configurations, refuses to save while the application is read-only, and can capture the
 * SQL it runs. Every constructor calls SetupContext, which turns off lazy loading, decides where
 * Database.Log output goes and hooks DateTimeRule.FixUtcDates onto entity materialization. In
 * buffered logging mode, log lines are kept per instance and written in Dispose as one verbose
 * entry, headed by the HTTP request and a filtered stack trace; the same text goes to a telemetry
 * dependency. CreateContext reuses the connection and transaction of an ambient CoreTransaction
 * when one exists, and otherwise builds a context from the configured connection string.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.DataAccess.Mapping;
using QuasaRo.Core.Lib;
using QuasaRo.Core.Telemetry;
using QuasaRo.Core.Transactions;

namespace QuasaRo.Core.DataAccess
{
    public class IVContext : DbContext
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(IVContext));

        /// <summary>
        /// When set, this takes precedence in SetupContext: each context built afterwards sends its
        /// Database.Log output straight to it, with no buffering and no telemetry dependency.
        /// Because it is static, contexts created before it was assigned keep their earlier
        /// setting.
        /// </summary>
        public static Action<string> LogDbCalls { get; set; }

        static IVContext()
        {
            // A null initializer stops EF from creating, migrating or checking the database
            // schema, so the schema must already match the mappings.
            Database.SetInitializer<IVContext>(null);
        }


        /// <summary>
        /// Resolves IConfiguration from the container, so the container must be configured before
        /// this constructor runs.
        /// </summary>
        public IVContext()
            : base(IVObjectFactory.GetInstance<IConfiguration>().ConnectionString)
        {
            SetupContext();
        }

        public IVContext(string nameOrConnectionString)
            : base(nameOrConnectionString)
        {
            SetupContext();
        }

        /// <summary>
        /// Passing false for contextOwnsConnection leaves the connection open after the context is
        /// disposed. CreateContext relies on this when it borrows a transaction's connection.
        /// </summary>
        public IVContext(DbConnection conn, bool contextOwnsConnection = true)
            : base(conn, contextOwnsConnection)
        {
            SetupContext();
        }

        /// <summary>
        /// Stays null unless SetupContext chose buffered logging. Dispose uses that null to skip
        /// building the log entry.
        /// </summary>
        IList<string> _logMessages;
        /// <summary>
        /// Created only when DatabaseDetailedLogging is on and LogDbCalls is unset. Its lifetime
        /// therefore runs from construction to Dispose.
        /// </summary>
        ITrackDependency _aiDependency;


        void SetupContext()
        {
            // With lazy loading off, navigation properties stay unloaded unless queries use
            // Include or load them explicitly.
            Configuration.LazyLoadingEnabled = false;

            if (LogDbCalls != null)
            {
                Database.Log = LogDbCalls;
            }
            else if (Log.IsVerboseEnabled() || ApplicationSettings.Instance.DatabaseDetailedLogging)
            {
                _logMessages = new List<string>();
                // Drops blank messages and trims trailing line breaks, so "SELECT ...\r\n" is
                // stored as "SELECT ...". This keeps Dispose from producing doubled line breaks
                // when it joins the messages.
                Database.Log = m =>
                {
                    if (_logMessages == null)
                        return;
                    if (string.IsNullOrWhiteSpace(m))
                        return;
                    m = m.TrimEnd('\n', '\r');
                    _logMessages?.Add(m);
                };
                if (ApplicationSettings.Instance.DatabaseDetailedLogging)
                {
                    _aiDependency = Track.TrackDependency("IVContext", "DataAccess");
                }
            }

            ((IObjectContextAdapter) this).ObjectContext.ObjectMaterialized +=
                (ObjectMaterializedEventHandler) DateTimeRule.FixUtcDates;
        }

        /// <summary>
        /// Builds the buffered entry only when at least one message was captured. It is made of a
        /// request line, the stack trace, and the messages joined by newlines. Errors while
        /// building it are caught and logged as a warning, so the dependency and base disposal
        /// still run afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_logMessages?.Count > 0)
            {
                try
                {
                    var sb = new StringBuilder();
                    // Reading the current request can throw, for example when no request is
                    // available. In that case a placeholder line is written instead of the method
                    // and path.
                    try
                    {
                        if (HttpContext.Current?.Request != null)
                        {
                            var request = HttpContext.Current.Request;
                            sb.AppendLine(request.HttpMethod + " " + request.Url.LocalPath);
                        }
                    }
                    catch
                    {
                        sb.AppendLine("No HTTP request");
                    }
                    // The filter rejects frames declared in Castle types, in the telemetry
                    // namespace, in DbContext or in this class, and accepts frames whose declaring
                    // type is unknown. The remaining frames point at the code that used the
                    // context.
                    var stackString = ReflectionUtil.DumpStackTrace(
                        "QuasaRo.", filter: frame =>
                        {
                            var name = frame.GetMethod().DeclaringType?.FullName;
                            if (name == null)
                                return true;
                            if (name.StartsWith("Castle."))
                                return false;
                            if (name.StartsWith("QuasaRo.Core.Telemetry."))
                                return false;
                            if (name.Equals("System.Data.Entity.DbContext"))
                                return false;
                            if (name.Equals("QuasaRo.Core.DataAccess.IVContext"))
                                return false;
                            return true;
                        }
                    );
                    sb.AppendLine(stackString);
                    // Puts a newline between messages but not after the last one, so messages a, b
                    // and c become "a\nb\nc".
                    for (int i = 0; i < _logMessages.Count; i++)
                    {
                        if (i > 0)
                            sb.AppendLine();
                        var message = _logMessages[i];
                        sb.Append(message);
                    }
                    var messages = sb.ToString();
                    Log.Verbose(messages);
                    if (_aiDependency != null)
                    {
                        // The dependency gets exactly the text that was logged.
                        _aiDependency.Data = messages;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Failed to write verbose log", ex);
                }
            }

            // Disposed whether or not any messages were captured, which ends the span started in
            // SetupContext.
            _aiDependency?.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Read from settings on every call, so changing the setting affects the next save of
        /// contexts that already exist.
        /// </summary>
        public bool IsReadOnly => ApplicationSettings.Instance.IsReadOnly;

        public DbSet<DbVault> Vaults { get; set; }
        public DbSet<DbVaultAccess> VaultAccess { get; set; }
        public DbSet<DbCategory> Categories { get; set; }
        public DbSet<DbMediaItem> MediaItems { get; set; }
        public DbSet<DbMediaStorageType> MediaStorageTypes { get; set; }
        public DbSet<DbMediaContentReference> MediaContentReferences { get; set; }
        public DbSet<DbPublishedMediaContentReference> PublishedMediaContentReferences { get; set; }
        public DbSet<DbPublishingSource> PublishingSources { get; set; }
        public DbSet<DbConversionEffectFactoryType> ConversionEffectFactoryTypes { get; set; }
        public DbSet<DbMediaConverterType> MediaConverterTypes { get; set; }
        public DbSet<DbMediaAnalyserType> MediaAnalyserTypes { get; set; }
        public DbSet<DbMetadataDefinition> MetadataDefinitions { get; set; }
        public DbSet<DbMetadata> Metadata { get; set; }
        public DbSet<DbVaultMetadataDefinition> VaultMetadataDefinitions { get; set; }
        public DbSet<DbLanguage> Languages { get; set; }
        public DbSet<DbContentTypeDefinition> ContentTypeDefinitions { get; set; }
        public DbSet<DbMetadataDefinitionMapping> MetadataDefinitionMapping { get; set; }
        public DbSet<DbGlobalRoleIdentity> GlobalRoleIdentities { get; set; }
        public DbSet<DbScheduledJob> ScheduledJobs { get; set; }
        public DbSet<DbTypeRegistration> TypeRegistrations { get; set; }
        public DbSet<DbMediaFormat> MediaFormats { get; set; }
        public DbSet<DbClientIdentity> ClientIdentities { get; set; }
        public DbSet<DbOAuthRefreshToken> OAuthRefreshTokens { get; set; }
        public DbSet<DbMediaShare> MediaShares { get; set; }
        public DbSet<DbMediaShareItem> MediaShareItems { get; set; }
        public DbSet<DbOAuthAuthorizationToken> OAuthAuthorizationTokens { get; set; }
        public DbSet<DbOAuthAccessToken> OAuthAccessTokens { get; set; }
        public DbSet<DbContentHash> ContentHashes { get; set; }
        public DbSet<DbMediaVersion> MediaVersions { get; set; }
        public DbSet<DbBatchJob> BatchJobs { get; set; }
        public DbSet<DbPublishDetails> PublishDetails { get; set; }
        public DbSet<DbCollection> Collections { get; set; }
        public DbSet<DbCollectionMedia> CollectionMedia { get; set; }
        public DbSet<DbAgreement> Agreements { get; set; }
        public DbSet<DbAgreementFile> AgreementFiles { get; set; }
        public DbSet<DbQueuedOperation> QueuedOperations { get; set; }
        public DbSet<DbConsentAgreement> ConsentAgreements { get; set; }
        public DbSet<DbConsentAgreementFile> ConsentAgreementFiles { get; set; }
        public DbSet<DbConsentUser> ConsentUsers { get; set; }
        public DbSet<DbAuditHistory> AuditHistory { get; set; }
        public DbSet<DbConsentUserAgreement> ConsentUserAgreements { get; set; }
        public DbSet<DbTranslation> Translations { get; set; }
        public DbSet<DbMediaEditorType> MediaEditorTypes { get; set; }
        

        /// <summary>
        /// EF6 normally builds the model once per context type and caches it, so this does not run
        /// for every instance. Some maps, such as the conversion format and effect maps, have no
        /// matching DbSet here but still bring their entities into the model.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Configurations.Add(new VaultMap());
            modelBuilder.Configurations.Add(new VaultAccessMap());
            modelBuilder.Configurations.Add(new CategoryMap());
            modelBuilder.Configurations.Add(new MediaItemMap());
            modelBuilder.Configurations.Add(new MetadataMap());
            modelBuilder.Configurations.Add(new MediaContentReferencesMap());
            modelBuilder.Configurations.Add(new PublishedMediaContentReferenceMap());
            modelBuilder.Configurations.Add(new MediaConversionBaseMap());
            modelBuilder.Configurations.Add(new ImageConversionFormatMap());
            modelBuilder.Configurations.Add(new GenericConversionFormatMap());
            modelBuilder.Configurations.Add(new MediaConversionEffectMap());
            modelBuilder.Configurations.Add(new ConversionEffectFactoryTypeMap());
            modelBuilder.Configurations.Add(new MetadataDefinitionMap());
            modelBuilder.Configurations.Add(new VaultMetadataDefinitionMap());
            modelBuilder.Configurations.Add(new ContentTypeDefinitionMap());
            modelBuilder.Configurations.Add(new MediaStorageTypeMap());
            modelBuilder.Configurations.Add(new LanguageMap());
            modelBuilder.Configurations.Add(new MediaConverterTypeMap());
            modelBuilder.Configurations.Add(new MediaAnalyserTypeMap());
            modelBuilder.Configurations.Add(new PublishingSourceMap());
            modelBuilder.Configurations.Add(new MetadataLongStringMap());
            modelBuilder.Configurations.Add(new MetadataDecimalMap());       
            modelBuilder.Configurations.Add(new MetadataDefinitionMappingMap());
            modelBuilder.Configurations.Add(new GlobalRoleIdentityMap());
            modelBuilder.Configurations.Add(new ScheduledJobMap());
            modelBuilder.Configurations.Add(new TypeRegistrationMap());
            modelBuilder.Configurations.Add(new MediaFormatMap());
            modelBuilder.Configurations.Add(new ClientIdentityMap());
            modelBuilder.Configurations.Add(new OAuthRefreshTokenMap());
            modelBuilder.Configurations.Add(new MediaShareMap());
            modelBuilder.Configurations.Add(new MediaShareItemMap());
            modelBuilder.Configurations.Add(new OAuthAuthorizationTokenMap());
            modelBuilder.Configurations.Add(new OAuthAccessTokenMap());
            modelBuilder.Configurations.Add(new ContentHashMap());
            modelBuilder.Configurations.Add(new MediaVersionMap());
            modelBuilder.Configurations.Add(new BatchJobMap());
            modelBuilder.Configurations.Add(new PublishDetailsMap());
            modelBuilder.Configurations.Add(new CollectionMap());
            modelBuilder.Configurations.Add(new AgreementMap());
            modelBuilder.Configurations.Add(new AgreementFileMap());
            modelBuilder.Configurations.Add(new ConsentAgreementMap());
            modelBuilder.Configurations.Add(new ConsentAgreementFileMap());
            modelBuilder.Configurations.Add(new ConsentUserMap());
            modelBuilder.Configurations.Add(new AuditHistoryMap());
            modelBuilder.Configurations.Add(new ConsentUserAgreementMap());
            modelBuilder.Configurations.Add(new TranslationMap());
            modelBuilder.Configurations.Add(new MediaEditorTypeMap());

        }

        /// <summary>
        /// Attaches a detached entity as Unchanged, so SaveChanges writes nothing for it unless it
        /// is modified later. Entities that are already tracked, in any state, are left alone, and
        /// null is ignored.
        /// </summary>
        public void MarkDetachedObjectAsUnchanged(object item)
        {
            if (item == null)
                return;
            if (Entry(item).State != EntityState.Detached)
                return;
            Entry(item).State = EntityState.Unchanged;
        }

        /// <summary>
        /// Turns an Unchanged tracked entity into Modified, which in EF6 marks all of its
        /// properties as changed, so the next save updates every column. Detached, Added, Deleted
        /// or already Modified entities are left as they are.
        /// </summary>
        public void MarkUnchangedObjectAsModified(object item)
        {
            if (item == null)
                return;
            if (Entry(item).State != EntityState.Unchanged)
                return;
            Entry(item).State = EntityState.Modified;
        }

        /// <summary>
        /// The read-only check comes before the base save, so no SQL is sent while the application
        /// is read-only. Both async overloads below follow the same order.
        /// </summary>
        public override int SaveChanges()
        {
            ThrowIfReadOnly();
            return base.SaveChanges();
        }

        public override async Task<int> SaveChangesAsync()
        {
            ThrowIfReadOnly();
            return await base.SaveChangesAsync();
        }
        public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken)
        {
            ThrowIfReadOnly();
            return await base.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Throws QuasaRoCoreException when ApplicationSettings reports read-only mode, and returns
        /// silently otherwise.
        /// </summary>
        void ThrowIfReadOnly()
        {
            if (!IsReadOnly)
                return;
            throw new QuasaRoCoreException("QuasaRo is in ReadOnly mode. Cannot save changes.");
        }

        /// <summary>
        /// Returns a context bound to the ambient CoreTransaction when that transaction supplies a
        /// connection. Otherwise it returns a standalone context built with the parameterless
        /// constructor. The caller disposes the context either way.
        /// </summary>
        public static IVContext CreateContext()
        {
            var trx = Context<CoreTransaction>.CurrentInstanceOrDefault();
            var connection = trx?.GetConnection();
            if (connection != null)
            {
                // Passing false keeps disposal of this context from closing the connection that
                // belongs to the transaction.
                var context = new IVContext(connection, false);
                var transaction = trx.GetTransaction();
                if (transaction != null)
                {
                    // UseTransaction makes this context's commands run inside the ambient database
                    // transaction. The context never commits or rolls it back itself.
                    context.Database.UseTransaction(transaction);
                }
                return context;
            }
            return new IVContext();
        }


    }
}
