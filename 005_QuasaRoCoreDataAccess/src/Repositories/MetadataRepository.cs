/*
 * Reads and writes metadata rows keyed by version, metadata definition and an optional language.
 * Each method opens its own context from CreateContext and disposes it before returning, so
 * returned entities are no longer tracked, and writes take entities built elsewhere. Lookups
 * filter by version plus definition, language or definition type. GetMetadataDictionary groups
 * rows by version, and GetByStorageAndFormat runs raw SQL joined to media content references.
 * SaveMetadata updates or inserts a batch, saving item by item so that a failing item is logged
 * and skipped. In SaveMetadata and GetMetadataDictionary, a language id of 0 or none means rows
 * with no language.
 */
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal class MetadataRepository : IvRepositoryBase, IMetadataRepository
    {
        public virtual IList<DbMetadata> Get(int versionId)
        {
            using (var context = CreateContext())
            {
                // Returns an empty list when the version has no rows.
                return context.Metadata.Where(d => d.VersionId == versionId).ToList();
            }
        }

        public virtual DbMetadata Get(int versionId, int metadataDefinitionId)
        {
            using (var context = CreateContext())
            {
                // Returns null when no row matches. If several rows share the version and
                // definition, for instance one per language, whichever row the query yields first
                // is returned, because no ordering is given.
                return context.Metadata.FirstOrDefault(d =>
                    d.VersionId == versionId && d.MetadataDefinitionId == metadataDefinitionId);
            }
        }

        public virtual IList<DbMetadata> GetByLanguage(int versionId, int? languageId)
        {
            using (var context = CreateContext())
            {
                return context.Metadata.Where(d =>
                    d.VersionId == versionId && d.LanguageId == languageId).ToList();
            }
        }

        public virtual IList<DbMetadata> GetByMetadataDefinition(int versionId, int metadataDefinitionId)
        {
            using (var context = CreateContext())
            {
                // Unlike the two-argument Get, this returns every matching row, so all language
                // variants of a definition come back.
                return context.Metadata.Where(d =>
                    d.VersionId == versionId && d.MetadataDefinitionId == metadataDefinitionId).ToList();
            }
        }

        public virtual void Create(DbMetadata dbMetadata)
        {
            // Failures are logged through ParseAndLogException and rethrown unchanged, so callers
            // still see the exception.
            try
            {
                using (var context = CreateContext())
                {
                    // The related definition and language go through MarkDetachedObjectAsUnchanged
                    // before Add, the same step SaveMetadata takes so that relations are not saved
                    // along with the row.
                    context.MarkDetachedObjectAsUnchanged(dbMetadata.MetadataDefinition);
                    context.MarkDetachedObjectAsUnchanged(dbMetadata.Language);
                    context.Metadata.Add(dbMetadata);
                    context.SaveChanges();
                }
            }
            catch (Exception ex) { ParseAndLogException("Unable to create medatata", ex); throw; }
        }

        public virtual void Update(DbMetadata dbMetadata)
        {
            using (var context = CreateContext())
            {
                // Only the language relation is passed through MarkDetachedObjectAsUnchanged here,
                // before the row itself is attached.
                context.MarkDetachedObjectAsUnchanged(dbMetadata.Language);

                // Attach if detached
                if (context.Entry(dbMetadata).State == System.Data.Entity.EntityState.Detached)
                    context.Metadata.Attach(dbMetadata);
                // Attach puts a detached entity into the Unchanged state before it is handed on
                // here.
                context.MarkUnchangedObjectAsModified(dbMetadata);
                context.SaveChanges();
            }
        }

        public virtual void Delete(DbMetadata dbMetadata)
        {
            using (var context = CreateContext())
            {
                context.MarkDetachedObjectAsUnchanged(dbMetadata.Language);

                // Attach if detached
                if (context.Entry(dbMetadata).State == System.Data.Entity.EntityState.Detached)
                    context.Entry(dbMetadata).State = System.Data.Entity.EntityState.Deleted;

                // Setting a detached entry to Deleted attaches it, so Remove then acts on a
                // tracked entity and SaveChanges issues the delete.
                context.Metadata.Remove(dbMetadata);
                context.SaveChanges();
            }
        }

        public virtual void SaveMetadata(IList<DbMetadata> metadata)
        {
            using (var context = CreateContext())
            {
                foreach (var metadataItem in metadata)
                {
                    var versionId = metadataItem.VersionId;
                    // The id of a loaded MetadataDefinition wins over the foreign-key field, so an
                    // item whose navigation and key disagree is matched by the navigation.
                    var metadataDefinitionId = metadataItem.MetadataDefinition?.MetadataDefinitionId ?? metadataItem.MetadataDefinitionId;
                    // Language id 0 stands for no language. For example, Language null and
                    // LanguageId null give 0, which the filter below turns into LanguageId ==
                    // null, while LanguageId 7 matches only rows with 7.
                    var languageId = metadataItem.Language?.LanguageId ?? metadataItem.LanguageId ?? 0;
                    var dbMetadataItem = context.Metadata
                        .Where(x => x.VersionId == versionId && x.MetadataDefinitionId == metadataDefinitionId)
                        .Where(x => languageId == 0 ? x.LanguageId == null : x.LanguageId == languageId)
                        .FirstOrDefault();

                    if (dbMetadataItem != null)
                    {
                        // Only Value is copied onto the tracked row. The passed item is not
                        // attached, so its other fields are ignored.
                        dbMetadataItem.Value = metadataItem.Value;
                    }
                    else
                    {
                        // Do not attach/save relations
                        context.MarkDetachedObjectAsUnchanged(metadataItem.MetadataDefinition);
                        context.MarkDetachedObjectAsUnchanged(metadataItem.Language);
                        context.Metadata.Add(metadataItem);
                    }

                    try
                    {
                        // Saving per item keeps one bad item from blocking the others. Its error
                        // is logged as a warning and the loop goes on instead of rethrowing.
                        context.SaveChanges();
                    }
                    catch (Exception e)
                    {
                        // Detaching the failed item (the changed stored row or the added one)
                        // stops the final SaveChanges from retrying it.
                        context.Entry(dbMetadataItem ?? metadataItem).State = System.Data.Entity.EntityState.Detached;
                        Log.Warn(() => $"Failed to save metadata. (VersionId = {metadataItem.VersionId}, MetadataDefinitionId = {metadataItem.MetadataDefinitionId}, Exception = {e.Message})");
                    }
                }
                // Unlike the per-item saves, an exception here is not caught and reaches the
                // caller.
                context.SaveChanges();
            }
        }

        public virtual IList<DbMetadata> GetMetadata(IList<int> versionId)
        {
            using (var context = CreateContext())
            {
                // An empty id list yields an empty list. Rows come back in ascending VersionId
                // order, with no set order inside one version.
                return context.Metadata
                    .Where(x => versionId.Contains(x.VersionId))
                    .OrderBy(x => x.VersionId)
                    .ToList();
            }
        }

        public virtual Dictionary<int, List<DbMetadata>> GetMetadataDictionary(
            IEnumerable<int> mediaVersionsToGet,
            IEnumerable<int> metadataDefinitionsToGet,
            int? languageId)
        {
            using (var context = CreateContext())
            {
                var query = context.Metadata
                        .Where(m => mediaVersionsToGet.Contains(m.VersionId) && metadataDefinitionsToGet.Contains(m.MetadataDefinitionId));
                // Null and 0 both select rows without a language. For example, languageId 3 keeps
                // only rows whose LanguageId is 3.
                query = languageId.GetValueOrDefault(0) == 0
                    ? query.Where(x => x.LanguageId == null)
                    : query.Where(x => x.LanguageId == languageId);

                // Versions with no matching rows are absent from the dictionary rather than mapped
                // to empty lists.
                return query
                    .GroupBy(metadata => metadata.VersionId)
                    .Select(metadataGroup => new { VersionId = metadataGroup.Key, Metadata = metadataGroup })
                    .ToDictionary(x => x.VersionId, x => x.Metadata.ToList());
            }
        }

        public virtual IList<DbMetadata> GetByMetadataType(int versionId, MetadataDefinitionTypes metadataDefinitionType)
        {
            using (var context = CreateContext())
            {
                // Filters through the MetadataDefinition relation, comparing its type id with the
                // enum's integer value.
                return context.Metadata.Where(d =>
                    d.VersionId == versionId && d.MetadataDefinition.MetadataDefinitionTypeId == (int)metadataDefinitionType).ToList();
            }            
        }

        public virtual IList<T> GetByStorageAndFormat<T>(int mediaStorageTypeId, int mediaFormatId, int metadataDefinitionId)
            where T : DbMetadata
        {
            using (var context = CreateContext())
            {
                // The values travel as SQL parameters; only the parameter names are spliced into
                // the query text.
                var metadataDefinitionIdParameter = new System.Data.SqlClient.SqlParameter("@metadataDefinitionId", metadataDefinitionId);
                var mediaStorageTypeIdParameter = new System.Data.SqlClient.SqlParameter("@mediaStorageTypeId", mediaStorageTypeId);
                var mediaFormatIdParameter = new System.Data.SqlClient.SqlParameter("@mediaFormatId", mediaFormatId);

                // The SQL matches mediaFormatId against the MediaConversionId column.
                // Database.SqlQuery maps result columns to the properties of T by name, and the
                // rows it returns are not tracked by the context.
                var result = context.Database
                    .SqlQuery<T>(
                        "SELECT md.* FROM Metadata md\r\n" +
                        "LEFT OUTER JOIN MediaContentReferences mcr ON md.VersionId=mcr.VersionId\r\n" +
                        "WHERE md.MetadataDefinitionId=" + metadataDefinitionIdParameter.ParameterName + "\r\n" +
                        "AND mcr.MediaConversionId=" + mediaFormatIdParameter.ParameterName + "\r\n" +
                        "AND mcr.MediaStorageTypeId=" + mediaStorageTypeIdParameter.ParameterName,
                        metadataDefinitionIdParameter,
                        mediaStorageTypeIdParameter,
                        mediaFormatIdParameter).ToList();

                return result;
            }
        }
    }
}
