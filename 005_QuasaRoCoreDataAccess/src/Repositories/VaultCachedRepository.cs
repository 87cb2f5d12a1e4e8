/*
 * Decorates an IVaultRepository. Reads are forwarded unchanged. Most writes are forwarded and then
 * set LastModified to the current UTC time and raise a vault cache event carrying the vault id.
 * Create stamps LastModified even for a null vault but notifies only for a non-null one.
 * UpdateVault does neither for null. CleanUpDeletedVaults does neither at all. LastModified lives
 * in the cache under "LastModified"; when that entry is absent, the getter creates it with the
 * current time, so it can report a later time than the last actual change.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
    class VaultCachedRepository : IvCachedRepositoryBase<IVaultRepository>, IVaultRepository, ILastModifiedRepository
    {
        public virtual DateTimeOffset LastModified
        {
            get => Cache.GetOrCreate("LastModified", null, null, () => DateTimeOffset.UtcNow);
            set => Cache.AddOrUpdate("LastModified", value);
        }

        public VaultCachedRepository(IVaultRepository vaultRepository) : base(vaultRepository) { }

        public virtual IList<DbVault> GetAll() => Repository.GetAll();

        public virtual void Create(DbVault vault)
        {
            Repository.Create(vault);
            // This is set after the inner Create returns, so a failing create leaves the timestamp
            // and cache untouched.
            LastModified = DateTimeOffset.UtcNow;
            if (vault != null) NotifyCacheChange(CacheEventType.VaultModified, vault.VaultId);
        }

        public virtual void Delete(int vaultId)
        {
            Repository.Delete(vaultId);
            LastModified = DateTimeOffset.UtcNow;
            // The event is raised with the vaultId argument whether or not the inner call found a
            // vault.
            NotifyCacheChange(CacheEventType.VaultDeleted, vaultId);
        }

        public virtual void UpdateVault(DbVault vault)
        {
            Repository.UpdateVault(vault);
            if (vault != null)
            {
                LastModified = DateTimeOffset.UtcNow;
                NotifyCacheChange(CacheEventType.VaultModified, vault.VaultId);
            }
        }

        public virtual IList<DbVaultAccess> GetAllVaultAccess() => Repository.GetAllVaultAccess();

        public virtual void AddVaultAccess(DbVaultAccess vaultAccess)
        {
            Repository.AddVaultAccess(vaultAccess);
            LastModified = DateTimeOffset.UtcNow;
            // VaultId is read from vaultAccess here, so the argument must not be null.
            NotifyCacheChange(CacheEventType.VaultAccessModified, vaultAccess.VaultId);
        }

        public virtual void UpdateVaultAccess(int vaultId, IList<DbVaultAccess> list)
        {
            Repository.UpdateVaultAccess(vaultId, list);
            LastModified = DateTimeOffset.UtcNow;
            // The event is keyed on the vaultId argument, not on the ids inside the list.
            NotifyCacheChange(CacheEventType.VaultAccessModified, vaultId);
        }

        public virtual void UpdateVaultMetadataDefinitions(int vaultId, IList<DbVaultMetadataDefinition> list)
        {
            Repository.UpdateVaultMetadataDefinitions(vaultId, list);
            LastModified = DateTimeOffset.UtcNow;
            // Metadata definition changes raise their own event type, separate from VaultModified
            // and VaultAccessModified.
            NotifyCacheChange(CacheEventType.VaultMetadataDefinitionModified, vaultId);
        }

        public virtual IList<int> GetVaultIdsForMediaItems(IList<int> mediaItemIds)
            => Repository.GetVaultIdsForMediaItems(mediaItemIds);

        public virtual bool IsMetadataDefinitionUsedByAnyVault(int metadataDefinitionsId)
            => Repository.IsMetadataDefinitionUsedByAnyVault(metadataDefinitionsId);

        public virtual VaultStatistics GetStatistics(int vaultId)
            => Repository.GetStatistics(vaultId);

        public virtual IList<DbVault> GetDeletedVaults(int skip, int take)
            => Repository.GetDeletedVaults(skip, take);

        public virtual void UndeleteVault(int id)
        {
            Repository.UndeleteVault(id);
            LastModified = DateTimeOffset.UtcNow;
            // Undeleting counts as a vault modification, so listeners receive VaultModified for
            // the restored id.
            NotifyCacheChange(CacheEventType.VaultModified, id);
        }

        /// <summary>
        /// This forwards without touching LastModified or raising a cache event.
        /// </summary>
        public virtual void CleanUpDeletedVaults() => Repository.CleanUpDeletedVaults();
    }
}
