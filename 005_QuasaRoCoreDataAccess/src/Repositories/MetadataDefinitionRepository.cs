/*
 * Reads and writes metadata definitions and definition mappings through Entity Framework, opening
 * a new context from CreateContext for every call and disposing it before returning. Create checks
 * the two type enums and inserts. It treats a unique violation on type and name as success when
 * the stored definition matches on all compared properties. Delete uses raw SQL to remove rows
 * that refer to a definition before removing the definition itself. Mapping reads return all
 * mappings by descending Priority, and mapping deletes go by source and target ids.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal class MetadataDefinitionRepository : IvRepositoryBase, IMetadataDefinitionRepository
    {
        public virtual void Create(DbMetadataDefinition metadataDefinition)
        {
            // Both checks run before any context is opened, so an undefined type never reaches the
            // database.
            if(metadataDefinition.MetadataDefinitionType == MetadataDefinitionTypes.Undefined)
                throw new System.ArgumentException("MetadataDefinitionType is undefined.", "metadataDefinition");

            if(metadataDefinition.MetadataType == MetadataTypes.Undefined)
                throw new System.ArgumentException("MetadataType is undefined.", "metadataDefinition");

            try
            {
                using (var context = CreateContext())
                {
                    context.MetadataDefinitions.Add(metadataDefinition);
                    context.SaveChanges();
                }
            }
            catch (DbUpdateException ex)
            {
                // Any update error other than a duplicate key on the
                // UNIQUE_MetadataDefinitionType_Name constraint is rethrown unchanged by throw,
                // keeping its stack trace.
                var sqlEx = ex.FindSqlError(SqlServerErrorNumbers.CannotInserDuplicateKey);
                if (sqlEx == null || !sqlEx.Message.Contains("UNIQUE_MetadataDefinitionType_Name"))
                    throw;

                // Check that existing MetadataDefinition matches the new one.
                using (var context = CreateContext())
                {
                    // A fresh context is used because the first one was disposed when the
                    // exception left its using block; Single throws unless exactly one row has
                    // this name and type id.
                    var existingMd = context.MetadataDefinitions.Single(m => m.Name == metadataDefinition.Name &&
                                                                             m.MetadataDefinitionTypeId ==
                                                                             metadataDefinition.MetadataDefinitionTypeId);
                    // Name and type already match through the query, so only the remaining five
                    // properties are compared. On a match the caller's object takes the existing
                    // id and Create returns normally, so a repeated identical create succeeds; any
                    // difference raises QuasaRoCoreException.
                    if (object.Equals(metadataDefinition.Description, existingMd.Description) &&
                        object.Equals(metadataDefinition.IsMultilingual, existingMd.IsMultilingual) &&
                        object.Equals(metadataDefinition.IsReadOnly, existingMd.IsReadOnly) &&
                        object.Equals(metadataDefinition.SymbolKey, existingMd.SymbolKey) &&
                        object.Equals(metadataDefinition.MetadataTypeId, existingMd.MetadataTypeId))
                    {
                        metadataDefinition.MetadataDefinitionId = existingMd.MetadataDefinitionId;
                    }
                    else
                        throw new QuasaRoCoreException($"There already exists a MetadataDefinitionType with that name (id:{existingMd.MetadataDefinitionId}) but with different property values.");
                }
            }

        }

        public virtual IDictionary<int, DbMetadataDefinition> GetAll()
        {
            using (var context = CreateContext())
            {
                // The dictionary is keyed by MetadataDefinitionId and built inside the using
                // block, before the context is disposed.
                return context.MetadataDefinitions.ToDictionary(x => x.MetadataDefinitionId);
            }
        }

        public virtual IDictionary<int, DbMetadataDefinition> GetByMetadataDefinitionType(
            MetadataDefinitionTypes type)
        {
            using (var context = CreateContext())
            {
                // The enum is cast to int to match the stored MetadataDefinitionTypeId.
                return context.MetadataDefinitions.Where(x => x.MetadataDefinitionTypeId == (int) type)
                    .ToDictionary(x => x.MetadataDefinitionId);
            }
        }

        public virtual void Delete(int metadataDefinitionId)
        {
            using (var context = CreateContext())
            {
                // One parameter serves all four commands. Rows that refer to the id are deleted
                // first: mappings where it is source or target, then vault links and metadata
                // values, and the definition row last.
                var p = new SqlParameter("@id",SqlDbType.Int){Value = metadataDefinitionId};

                context.Database.ExecuteSqlCommand(@"
DELETE FROM MetadataDefinitionMappings
WHERE TargetMetadataDefinitionId=@id
OR SourceMetadataDefinitionId=@id",p);

                context.Database.ExecuteSqlCommand(@"
DELETE FROM VaultMetadataDefinitions
WHERE MetadataDefinitionId=@id",p);

                context.Database.ExecuteSqlCommand(@"
DELETE FROM Metadata
WHERE MetadataDefinitionId=@id",p);

                context.Database.ExecuteSqlCommand(@"
DELETE FROM MetadataDefinitions
WHERE MetadataDefinitionId=@id",p);
            }

        }

        public virtual void Update(DbMetadataDefinition metadataDefinition)
        {
            using (var context = CreateContext())
            {
                // Attach plus Modified writes every mapped property without reading the row first,
                // so the caller's object must hold its key and the full set of values.
                context.MetadataDefinitions.Attach(metadataDefinition);
                context.Entry(metadataDefinition).State = EntityState.Modified;
                context.SaveChanges();
            }
        }

        public virtual void CreateMetadataDefinitionMapping(DbMetadataDefinitionMapping mapping)
        {
            using (var context = CreateContext())
            {
                context.MetadataDefinitionMapping.Add(mapping);
                context.SaveChanges();
            }
        }

        public virtual IList<DbMetadataDefinitionMapping> GetAllMetadataDefinitionMappings()
        {
            using (var context = CreateContext())
            {
                // Highest Priority comes first, and the list is materialized before the context is
                // disposed.
                return context.MetadataDefinitionMapping.OrderByDescending(x => x.Priority).ToList();
            }
        }

        public virtual void DeleteMetadataDefinitionMapping(DbMetadataDefinitionMapping mapping)
        {
            using (var context = CreateContext())
            {
                // The mapping is found by its source and target pair; when none matches, the
                // method returns without saving.
                var m = context.MetadataDefinitionMapping.FirstOrDefault(x =>
                    x.SourceMetadataDefinitionId == mapping.SourceMetadataDefinitionId &&
                    x.TargetMetadataDefinitionId == mapping.TargetMetadataDefinitionId);
                if (m == null) return;

                context.MetadataDefinitionMapping.Remove(m);
                context.SaveChanges();
            }
        }

        public virtual void DeleteMetadataDefinitionMappingWithTargetId(int targetId)
        {
            using (var context = CreateContext())
            {
                // Each match is only marked for removal here; a single SaveChanges deletes them
                // all, and with no matches it saves nothing.
                foreach (var mapping in context.MetadataDefinitionMapping.Where(x =>
                    x.TargetMetadataDefinitionId == targetId))
                {
                    context.MetadataDefinitionMapping.Remove(mapping);
                }

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Finds MetadataDefinition with same type and name.
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="definitionType">Type</param>
        public virtual DbMetadataDefinition Find(string name, MetadataDefinitionTypes definitionType)
        {
            using (var context = CreateContext())
            {
                // Returns null when no definition has this name and type.
                return
                    context.MetadataDefinitions.FirstOrDefault(
                        m => m.Name == name && m.MetadataDefinitionTypeId == (int) definitionType);
            }
        }
    }
}
