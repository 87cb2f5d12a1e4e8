/*
 * Manages metadata definitions. It covers administrator-only saving and deleting, with each save
 * rewriting the definition's source mappings in one transaction. It also answers filtered queries,
 * creates definitions that are missing, turns metadata queries into a set of definitions, and
 * builds per-media-version metadata lists. Nearly every lookup reads the whole id-keyed dictionary
 * from MetadataDefinitionRepository.GetAll and then filters it in memory. Query resolution reads
 * the ambient FindContext, while GetMetadataDictionaryByDefinition takes a FindContext as its
 * argument.
 */
namespace QuasaRo.Core.Service
{
    #region References

    using QuasaRo.Abstractions;
    using QuasaRo.Common;
    using QuasaRo.Common.Data;
    using QuasaRo.Common.Data.Query;
    using QuasaRo.Common.Lib;
    using QuasaRo.Common.Lib.Collections.Generic;
    using QuasaRo.Core.Common.Analysers.Data;
    using QuasaRo.Core.Common.DbEntities;
    using QuasaRo.Core.DataAccess;
    using QuasaRo.Core.Lib;
    using QuasaRo.Core.Service;
    using QuasaRo.Core.Transactions;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Transactions;

    #endregion

    [Serializable]
    internal class MetadataDefinitionService : ServiceBase, IInnerMetadataDefinitionService
    {

        #region Constructor

        public MetadataDefinitionService(QuasaRo.Core.Common.Services.IServiceContext serviceContext, QuasaRo.Common.Services.IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory)
        : base(serviceContext, serviceFactory, repositoryFactory) { }

        #endregion

        #region Public methods

        /// <summary>
        /// Returns the definition's id. An Id of zero or below counts as new, so -1 creates a
        /// definition just as 0 does. Because the existing mappings are deleted before any are
        /// recreated, the saved SourceMetadataDefinitions list replaces all earlier mappings, and a
        /// null list leaves the definition with none.
        /// </summary>
        public virtual int Save(MetadataDefinition metadataDefinition)
        {
            this.ThrowUnlessRole(GlobalRoles.Administrator);

            if (metadataDefinition == null)
            {
                throw new ArgumentNullException("metadataDefinition");
            }

            if (metadataDefinition.MetadataType == MetadataTypes.Undefined)
            {
                throw new ArgumentException("The MetadataType of the MetadataDefinition can not be undefined");
            }

            using (var scope = new CoreTransactionScope(TransactionScopeOption.Required, System.Data.IsolationLevel.Unspecified))
            {
                if (metadataDefinition.Id <= 0) // NEW
                {
                    var newDbDef = new DbMetadataDefinition(metadataDefinition);
                    this.MetadataDefinitionRepository.Create(newDbDef);
                    // Copies the generated key back so that the mapping rows and the returned
                    // value use the new id rather than the caller's 0.
                    metadataDefinition.Id = newDbDef.MetadataDefinitionId;
                }
                else
                {
                    this.MetadataDefinitionRepository.Update(new DbMetadataDefinition(metadataDefinition));
                }

                // Clearing every mapping that targets this definition before inserting the new set
                // keeps stale sources from surviving an edit. Any exception before Complete rolls
                // back both this delete and the create or update above.
                this.MetadataDefinitionRepository.DeleteMetadataDefinitionMappingWithTargetId(metadataDefinition.Id);

                if (metadataDefinition.SourceMetadataDefinitions != null)
                {
                    // Each source definition id becomes a single mapping. For example, sources
                    // with ids 5, 7 and 5 produce two mapping rows, for 5 and 7. The projection is
                    // materialised with ToList before any rows are written.
                    foreach (var mapping in metadataDefinition.SourceMetadataDefinitions.Distinct(x => x.MetadataDefinition.Id).Select(mapping =>
                                                            new DbMetadataDefinitionMapping
                                                            {
                                                                TargetMetadataDefinitionId = metadataDefinition.Id,
                                                                Priority = mapping.Priority,
                                                                SourceMetadataDefinitionId = mapping.MetadataDefinition.Id
                                                            }).ToList())
                    {
                        this.MetadataDefinitionRepository.CreateMetadataDefinitionMapping(mapping);
                    }
                }

                // Without Complete, disposing the scope discards the create or update and the
                // whole mapping rewrite.
                scope.Complete();
            }

            return metadataDefinition.Id;
        }

        /// <summary>
        /// Rejects only id 0, with an ArgumentNullException. Any other value, negative included, is
        /// passed to the repository. Unlike Save, the delete runs without its own transaction
        /// scope.
        /// </summary>
        public virtual void Delete(int id)
        {
            this.ThrowUnlessRole(GlobalRoles.Administrator);

            if (id == 0)
            {
                throw new ArgumentNullException("id");
            }

            this.MetadataDefinitionRepository.Delete(id);
        }

        /// <summary>
        /// Restricts the definitions to Filter.Id, where a null or empty list means all of them.
        /// The branches then combine the two optional filters: setting only MetadataType, for
        /// example, takes the third branch and keeps definitions of that type whatever their
        /// definition type. Results are always sorted by Name.
        /// </summary>
        public virtual List<MetadataDefinition> Find(MetadataDefinitionQuery q)
        {
            if (q == null)
            {
                throw new ArgumentNullException("q");
            }

            List<DbMetadataDefinition> dbMDs = null;

            if (q.Filter.MetadataDefinitionType.HasValue && q.Filter.MetadataType.HasValue)
            {
                // MDT & MT
                dbMDs = this.GetDbMetadataDefinitions(q.Filter.Id).Where(x => x.MetadataDefinitionType == q.Filter.MetadataDefinitionType && x.MetadataType == q.Filter.MetadataType).ToList();
            }
            else if (q.Filter.MetadataDefinitionType.HasValue && !q.Filter.MetadataType.HasValue)
            {
                // MDT & !MT
                dbMDs = this.GetDbMetadataDefinitions(q.Filter.Id).Where(x => x.MetadataDefinitionType == q.Filter.MetadataDefinitionType).ToList();
            }
            else if (!q.Filter.MetadataDefinitionType.HasValue && q.Filter.MetadataType.HasValue)
            {
                // !MDT & MT
                dbMDs = this.GetDbMetadataDefinitions(q.Filter.Id).Where(x => x.MetadataType == q.Filter.MetadataType).ToList();
            }
            else
            {
                // !MDT & !MT
                dbMDs = this.GetDbMetadataDefinitions(q.Filter.Id).ToList();
            }

            List<MetadataDefinition> lst = dbMDs.Select(x => x.ToMetadataDefinition()).ToList();

            // All mappings are loaded once and scanned for each result. Each source is resolved
            // through GetDbMetadataDefinition, which reads the full dictionary again on every
            // call.
            if (q.Populate.SourceMetadataDefinitions)
            {
                var allMappings = this.MetadataDefinitionRepository.GetAllMetadataDefinitionMappings();

                foreach (MetadataDefinition md in lst)
                {
                    // Assigned even when no mappings target this definition, so a populated result
                    // gets an empty list rather than keeping its earlier value.
                    md.SourceMetadataDefinitions = new List<MetadataDefinitionMapping>();

                    var definition = md;

                    foreach (var m in allMappings.Where(mapping => mapping.TargetMetadataDefinitionId == definition.Id))
                    {
                        md.SourceMetadataDefinitions.Add(new MetadataDefinitionMapping()
                        {
                            MetadataDefinition = this.GetDbMetadataDefinition(m.SourceMetadataDefinitionId).ToMetadataDefinition(),
                            Priority = m.Priority
                        });
                    }
                }
            }

            return lst.OrderBy(x => x.Name).ToList();
        }

        /// <summary>
        /// Writes straight to the repository with no role check. The list form of
        /// EnsureMetadataDefinition uses this for each definition it adds.
        /// </summary>
        public virtual void CreateMetadataDefinition(DbMetadataDefinition metadataDefinition)
        {
            this.MetadataDefinitionRepository.Create(metadataDefinition);
        }

        /// <summary>
        /// Ensure that provided metadata definitions exist
        /// </summary>
        public virtual void EnsureMetadataDefinition(IEnumerable<RawMetadata> rawMetadataList)
        {
            // Loaded once and never refreshed, so the existence check sees only the definitions
            // present before this call. A match needs the same definition type and an exactly
            // equal, case-sensitive Name. SingleOrDefault throws if two stored definitions match
            // one raw item.
            var allDefs = GetAllDbMetadataDefinitions();
            foreach (var newDef in rawMetadataList.Where(x => allDefs.SingleOrDefault(y => y.MetadataDefinitionType == x.DefinitionType && y.Name == x.Name) == null))
            {
                // Add
                DbMetadataDefinition def = new DbMetadataDefinition()
                {
                    Name = newDef.Name,
                    Description = newDef.Description,
                    MetadataDefinitionType = newDef.DefinitionType,
                    MetadataType = newDef.Type
                };

                CreateMetadataDefinition(def);
            }
        }

        /// <summary>
        /// Create metadata definition if not existing
        /// A metadata definition is unique by name and type.
        /// </summary>
        public virtual DbMetadataDefinition EnsureMetadataDefinition(string name, MetadataDefinitionTypes definitionType, MetadataTypes type)
        {
            // The lookup uses name and definition type only. An existing definition is returned
            // unchanged even if its MetadataType differs from the one requested.
            DbMetadataDefinition def = this.MetadataDefinitionRepository.Find(name, definitionType);
            if (def == null)
            {
                def = new DbMetadataDefinition() { Name = name, MetadataDefinitionType = definitionType, MetadataType = type };

                this.MetadataDefinitionRepository.Create(def);
            }

            return def;
        }

        /// <summary>
        /// Find the metadata definitions with the given name, optionally of the given metadata definition type
        /// </summary>
        public virtual List<DbMetadataDefinition> FindDbMetadataDefinitions(MetadataDefinitionTypes? metadataDefinitionType, string name)
        {
            // Names are compared ignoring case under the current culture, so "Title" matches
            // "title". A null definition type searches all definitions.
            return this.GetDbMetadataDefinitionsForMetadataDefinitionType(metadataDefinitionType).Where(m => string.Equals(name, m.Name, StringComparison.CurrentCultureIgnoreCase)).ToList();
        }

        public virtual IList<DbMetadataDefinition> GetDbMetadataDefinitions(IList<int> metadataDefinitionId)
        {
            // An empty or null id list means no restriction and returns every definition, not an
            // empty result.
            if (metadataDefinitionId == null || metadataDefinitionId.Count == 0)
            {
                return this.MetadataDefinitionRepository.GetAll().Select(x => x.Value).ToList();
            }

            // Checks each stored entry against the id list, and definitions come out in dictionary
            // order, not the order of the requested ids.
            return this.MetadataDefinitionRepository.GetAll().Where(x => metadataDefinitionId.Contains(x.Key)).Select(x => x.Value).ToList();
        }

        public virtual IList<DbMetadataDefinition> GetAllDbMetadataDefinitions()
        {
            return this.MetadataDefinitionRepository.GetAll().Select(x => x.Value).ToList();
        }

        /// <summary>
        /// With a type given, the repository's per-type lookup is used. Otherwise the full
        /// dictionary is used. Both results are materialised into a list.
        /// </summary>
        protected internal virtual IEnumerable<DbMetadataDefinition> GetDbMetadataDefinitionsForMetadataDefinitionType(MetadataDefinitionTypes? type)
        {
            return (type.HasValue ? this.MetadataDefinitionRepository.GetByMetadataDefinitionType(type.Value) :
                                    this.MetadataDefinitionRepository.GetAll()).Select(x => x.Value).ToList();
        }

        /// <summary>
        /// Returns null instead of throwing for an unknown id. The full dictionary is fetched each
        /// time.
        /// </summary>
        public virtual DbMetadataDefinition GetDbMetadataDefinition(int metadataDefinitionId)
        {
            IDictionary<int, DbMetadataDefinition> dict = this.MetadataDefinitionRepository.GetAll();
            if (!dict.ContainsKey(metadataDefinitionId))
            {
                return null;
            }

            return dict[metadataDefinitionId];
        }

        public virtual IList<DbMetadataDefinition> FindDbMetadataDefinitions(IEnumerable<MetadataQuery> query)
        {
            // A definition that several queries match (e.g. IsNull false and IsDefinedInVault) is listed once;
            // FindContext.CalculateIsNullFilter combines those queries' filters.
            UniqueList<DbMetadataDefinition> lst = new UniqueList<DbMetadataDefinition>((a, b) => a.MetadataDefinitionId == b.MetadataDefinitionId, true);

            // May be null. In that case alt-text, title and defined-in-vault filters contribute no
            // definitions.
            FindContext context = QuasaRo.Core.Lib.Context<FindContext>.CurrentInstanceOrDefault(null);

            foreach (var item in query)
            {
                #region MetadataDefinition.Id OR MetadataFilter

                var f = item.Filter;

                IEnumerable<DbMetadataDefinition> matchingDbMetadataDefinitions = null;

                // Each query is matched by the first rule that applies, in this order: a positive
                // definition id, then alt text or title, then defined in vault, then name, then
                // definition type alone. An id of zero or below falls through to the later rules.
                if (f.MetadataDefinitionId.HasValue && f.MetadataDefinitionId.Value > 0)
                {
                    // MDI
                    var md = this.GetDbMetadataDefinition(f.MetadataDefinitionId.Value);
                    if (md == null)
                    {
                        // An id with no stored definition is ignored rather than failing the whole
                        // lookup.
                        continue;
                    }

                    lst.Add(md);
                }
                else if (f.IsAltText || f.IsTitle)
                {
                    if (context?.VaultMetadataDefinitions != null && context.VaultMetadataDefinitions.Count > 0)
                    {
                        List<DbVaultMetadataDefinition> defs = null;
                        // When a filter sets both IsAltText and IsTitle, only the alt-text vault
                        // definitions are used.
                        if (f.IsAltText)
                        {
                            defs = context.VaultMetadataDefinitions.Where(d => d.IsAltText).ToList();
                        }
                        else if (f.IsTitle)
                        {
                            defs = context.VaultMetadataDefinitions.Where(d => d.IsTitle).ToList();
                        }

                        if (defs != null && defs.Count > 0)
                        {
                            foreach (var def in defs)
                            {
                                var md = this.GetDbMetadataDefinition(def.MetadataDefinitionId);
                                // Vault entries whose definition id is no longer stored are
                                // skipped.
                                if (md != null)
                                {
                                    lst.Add(md);
                                }
                            }
                        }
                    }
                }
                else if (f.IsDefinedInVault)
                {
                    if (context != null && context.VaultMetadataDefinitions != null && context.VaultMetadataDefinitions.Count > 0)
                    {
                        foreach (var def in context.VaultMetadataDefinitions)
                        {
                            var md = this.GetDbMetadataDefinition(def.MetadataDefinitionId);
                            if (md != null)
                            {
                                lst.Add(md);
                            }
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(f.Name))
                {
                    // The name match also respects the query's optional MetadataDefinitionType, so
                    // the same name under another type is not added.
                    var dict = this.FindDbMetadataDefinitions(f.MetadataDefinitionType, f.Name);
                    if (dict != null)
                    {
                        lst.AddRange(dict);
                    }
                }
                else
                {
                    // ALL who has matching MetadataDefinitionType
                    matchingDbMetadataDefinitions = this.GetDbMetadataDefinitionsForMetadataDefinitionType(f.MetadataDefinitionType);
                    // With no id, flag or name, every definition of the given type is added, or
                    // every definition when the type is null.
                    lst.AddRange(matchingDbMetadataDefinitions);
                }

                #endregion
            }

            // Note: Do not include AzureImageAnalysis metadata definitions
            return lst.Where(md => md.MetadataDefinitionId != MetadataDefinitionCache.AzureImageAnalysis.MetadataDefinitionId).ToList();
        }

        /// <summary>
        /// Rejects 0 with an ArgumentNullException. The answer depends only on whether any vault
        /// uses the definition, as the vault repository reports it.
        /// </summary>
        public virtual bool IsInUse(int metadataDefinitionId)
        {
            if (metadataDefinitionId == 0)
            {
                throw new ArgumentNullException("metadataDefinitionId");
            }

            return this.VaultRepository.IsMetadataDefinitionUsedByAnyVault(metadataDefinitionId);
        }

        /// <summary>
        /// Returns, for each media version id, one Metadata entry per definition in the context.
        /// The stored values come from a single repository call covering all versions and
        /// definitions for the context's language. A version whose entries are all filtered out
        /// still appears, with an empty list.
        /// </summary>
        public virtual Dictionary<int, List<Metadata>> GetMetadataDictionaryByDefinition(FindContext context)
        {
            IList<DbMediaItem> media = context.DbMediaItems;
            IList<DbMetadataDefinition> mds = context.MetadataDefinitions;
            int? languageId = context.LanguageId;

            Dictionary<int, List<Metadata>> retVal = new Dictionary<int, List<Metadata>>();

            FindContext.VaultMetadataDefinitionHelper vdh = context.VaultMetadataHelper;

            var metadataDictionary = this.MetadataRepository.GetMetadataDictionary(media.Select(m => m.MediaVersion.Id), mds.Select(m => m.MetadataDefinitionId), languageId);

            foreach (var m in media)
            {
                int versionId = m.MediaVersion.Id;

                // A version id that appears twice among the media items is built once, from the
                // first item. Later items' vault ids are then ignored.
                if (!retVal.ContainsKey(versionId))
                {
                    List<DbMetadata> dbMetadatas = null;
                    // Versions with no stored metadata leave dbMetadatas null, so every definition
                    // for that version is treated as having no value.
                    if (metadataDictionary.ContainsKey(versionId))
                    {
                        dbMetadatas = metadataDictionary[versionId];
                    }

                    List<Metadata> mdList = new List<Metadata>();
                    retVal.Add(versionId, mdList);

                    foreach (var md in mds)
                    {
                        // A null result keeps the entry whatever its value. true keeps only
                        // definitions with no stored value, and false keeps only those that have
                        // one.
                        bool? nullFilter = context.CalculateIsNullFilter(md, m);

                        // Vault specific
                        bool isMandatory = vdh.IsMandatory(m.VaultId.GetValueOrDefault(), md.MetadataDefinitionId);
                        bool isTitle = vdh.IsTitle(m.VaultId.GetValueOrDefault(), md.MetadataDefinitionId);
                        bool isAltText = vdh.IsAltText(m.VaultId.GetValueOrDefault(), md.MetadataDefinitionId);
                        bool isDefinedInVault = vdh.IsDefinedInVault(m.VaultId.GetValueOrDefault(), md.MetadataDefinitionId);

                        var data = Metadata.CreateInstance(md.ToMetadataDefinition(), languageId, isMandatory, isTitle, isAltText, isDefinedInVault);
                        DbMetadata metadata = null;
                        if (dbMetadatas != null)
                        {
                            // Only the first stored row for a definition is used if several share
                            // its id.
                            metadata = dbMetadatas.FirstOrDefault(x => x.MetadataDefinitionId == md.MetadataDefinitionId);
                        }

                        bool isNull = true;
                        if (metadata != null)
                        {
                            data.Value = metadata.Value;
                            isNull = false;
                        }

                        // For example, when nullFilter is false and no row exists, isNull stays
                        // true. The values differ, so the definition is left out of this version's
                        // list.
                        if (nullFilter.HasValue && isNull != nullFilter.Value)
                        {
                            continue;
                        }

                        mdList.Add(data);
                    }
                }
            }

            return retVal;
        }

        #endregion
    }
}
