/*
 * Reads and changes vaults, their access grants and their metadata-definition links. Each method
 * opens its own context from CreateContext and disposes it before returning, so returned entities
 * are detached. Deletion has two stages: Delete only stamps DeletedDate, UndeleteVault clears it,
 * and CleanUpDeletedVaults later removes vaults that are both old enough and empty.
 * UpdateVaultAccess and UpdateVaultMetadataDefinitions replace a vault's rows wholesale, while
 * AddVaultAccess changes one grant at a time.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Configuration;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal class VaultRepository : IvRepositoryBase, IVaultRepository
    {
        public virtual IList<DbVault> GetAll()
        {
            using (var context = CreateContext())
            {
                // The Include loads each vault's metadata definitions within the same query, so
                // they are present after the context is disposed.
                return context.AvailableVaults().OrderBy(w => w.Name).Include(v => v.MetadataDefinitions).ToList();
            }
        }

        public virtual void Create(DbVault vault)
        {
            using (var context = CreateContext())
            {
                // Add on the vault tracks every detached entity reachable from it as new, so each
                // linked definition is handed to MarkDetachedObjectAsUnchanged first.
                foreach (var item in vault.MetadataDefinitions)
                {
                    context.MarkDetachedObjectAsUnchanged(item.MetadataDefinition);
                }

                context.Vaults.Add(vault);
                context.SaveChanges();
            }
        }

        public virtual void Delete(int vaultId)
        {
            using (var context = CreateContext())
            {
                // Delete is a soft delete. An unknown id returns silently without writing
                // anything.
                var vault = context.Vaults.Find(vaultId);
                if (vault == null)
                {
                    return;
                }

                vault.DeletedDate = DateTime.UtcNow;
                context.SaveChanges();
            }
        }

        public virtual IList<DbVaultAccess> GetAllVaultAccess()
        {
            using (var context = CreateContext())
            {
                return context.VaultAccess.ToList();
            }
        }

        public virtual void UpdateVaultAccess(int vaultId, IList<DbVaultAccess> list)
        {
            using (var context = CreateContext())
            {
                // The raw delete runs at once, before SaveChanges. The new rows are inserted only
                // on SaveChanges, so the list fully replaces the vault's grants, and an empty list
                // removes them all.
                context.Database.ExecuteSqlCommand("delete from VaultAccess where VaultId = @p0", vaultId);
                foreach (var item in list)
                {
                    // if it is unset has no real value so don't create any records
                    if (item.Role == VaultRoles.None)
                    {
                        continue;
                    }

                    // The vault id always comes from the argument, overriding any value the item
                    // carries.
                    item.VaultId = vaultId;
                    if (item.ClaimType == null)
                    {
                        // A null claim type is stored as an empty string, the same as in
                        // AddVaultAccess, so the lookups there can compare it.
                        item.ClaimType = String.Empty;
                    }

                    context.VaultAccess.Add(item);
                }

                context.SaveChanges();
            }
        }

        public virtual void UpdateVaultMetadataDefinitions(int vaultId, IList<DbVaultMetadataDefinition> list)
        {
            using (var context = CreateContext())
            {
                // As in UpdateVaultAccess, the delete runs immediately, and the list becomes the
                // vault's complete set of definition links.
                context.Database.ExecuteSqlCommand("delete from VaultMetadataDefinitions where VaultId = @p0", vaultId);
                foreach (var item in list)
                {
                    item.VaultId = vaultId;
                    context.MarkDetachedObjectAsUnchanged(item.MetadataDefinition);
                    context.VaultMetadataDefinitions.Add(item);
                }

                context.SaveChanges();
            }
        }

        public virtual void AddVaultAccess(DbVaultAccess vaultAccess)
        {
            if (String.IsNullOrWhiteSpace(vaultAccess.ClaimValue))
            {
                throw new ArgumentException("You have to include a ClaimValue", "vaultAccess");
            }

            if (vaultAccess.VaultId < 1)
            {
                throw new ArgumentException("You have to specify a VaultId", "vaultAccess");
            }

            if (vaultAccess.ClaimType == null)
            {
                vaultAccess.ClaimType = String.Empty;
            }

            using (var context = CreateContext())
            {
                // Claim type and value are matched case-insensitively, so "Group" and "group" name
                // the same grant.
                var exists =
                    context.VaultAccess.FirstOrDefault(
                        a =>
                        a.VaultId == vaultAccess.VaultId && a.ClaimType.ToLower() == vaultAccess.ClaimType.ToLower()
                        && a.ClaimValue.ToLower() == vaultAccess.ClaimValue.ToLower());

                // A missing record counts as role None, so asking for None on a missing grant
                // returns early without a write.
                var role = VaultRoles.None;
                if (exists != null)
                {
                    role = (VaultRoles)exists.VaultRoleId;
                }

                // We don't need to continue if we don't actually change anything
                if (vaultAccess.Role == role)
                {
                    return;
                }

                // The cases run as follows. With no record, the grant is added. With a record and
                // role None, the record is removed. With any other role, the stored role is
                // overwritten.
                if (exists == null)
                {
                    context.VaultAccess.Add(vaultAccess);
                }
                else
                {
                    if (vaultAccess.Role == VaultRoles.None)
                    {
                        context.VaultAccess.Remove(exists);
                    }
                    else
                    {
                        exists.Role = vaultAccess.Role;
                    }
                }

                context.SaveChanges();
            }
        }

        public virtual void UpdateVault(DbVault vault)
        {
            using (var context = CreateContext())
            {
                // Marking the vault and each definition link Modified makes SaveChanges update all
                // their columns. It neither inserts nor deletes links, so they must already exist.
                context.Vaults.Attach(vault);
                context.Entry(vault).State = EntityState.Modified;

                foreach (var vaultMetadataDefinition in vault.MetadataDefinitions)
                {
                    context.Entry(vaultMetadataDefinition).State = EntityState.Modified;
                }

                context.SaveChanges();
            }
        }

        public virtual IList<int> GetVaultIdsForMediaItems(IList<int> mediaItemIds)
        {
            // A null or empty list returns an empty result without opening a context.
            if (mediaItemIds == null || mediaItemIds.Count == 0)
            {
                return new List<int>();
            }

            using (var context = CreateContext())
            {
                // Distinct applies before the ids are taken, so each vault id appears once even
                // when many of the given items share a vault.
                var vaults =
                    context.MediaItems.Where(m => mediaItemIds.Contains(m.MediaItemId)).Select(m => m.Vault).Distinct();

                return vaults.Select(v => v.VaultId).ToList();
            }
        }

        public virtual bool IsMetadataDefinitionUsedByAnyVault(int metadataDefinitionsId)
        {
            using (var context = CreateContext())
            {
                return context.VaultMetadataDefinitions.Any(vm => vm.MetadataDefinitionId == metadataDefinitionsId);
            }
        }

        /// <summary>
        /// Counts the vault's media items that are not deleted, and those of them that are
        /// published.
        /// </summary>
        public virtual VaultStatistics GetStatistics(int vaultId)
        {
            using (var context = CreateContext())
            {
                // Both counts are separate queries over this one filtered set.
                var items = context.MediaItems.Where(m => m.VaultId == vaultId && !m.Deleted);
                return new VaultStatistics
                {
                    Id = vaultId,
                    NoOfItems = items.Count(),
                    NoOfPublishedItems = items.Count(m => (m.State & AssetStates.MediaPublished) == AssetStates.MediaPublished)
                };
            }
        }

        public virtual IList<DbVault> GetDeletedVaults(int skip, int take)
        {
            using (var context = CreateContext())
            {
                // Only soft-deleted vaults are returned, oldest deletion first. For example, skip
                // 20 and take 10 give the 21st to 30th.
                return
                    context.Vaults.Where(v => v.DeletedDate != null).OrderBy(v => v.DeletedDate).Skip(skip).Take(take).
                        ToList();
            }
        }

        public virtual void UndeleteVault(int id)
        {
            using (var context = CreateContext())
            {
                var vault = context.Vaults.Find(id);
                if (vault == null)
                {
                    return;
                }

                vault.DeletedDate = null;
                context.SaveChanges();
            }
        }

        public virtual void CleanUpDeletedVaults()
        {
            using (var context = CreateContext())
            {
                // DeletedDate is compared against this, so the threshold is a time span. With a
                // 30-day threshold, a vault deleted 31 days ago is processed.
                var deleteDate = DateTime.UtcNow - ApplicationSettings.Instance.TrashcanDeleteThreshold;
                foreach (var vault in context.Vaults.Where(v => v.DeletedDate < deleteDate).ToList())
                {
                    // This query includes items already marked deleted, so a vault stays until a
                    // later run finds it with no media items at all.
                    var mediaItems = context.MediaItems.Where(m => m.VaultId == vault.VaultId).ToList();
                    if (mediaItems.Any())
                    {
                        Log.Info(
                            $"Vault ({vault.VaultId}) could not be deleted since it contains {mediaItems.Count} mediaItems. These are now marked for deletion");
                        foreach (var mediaItem in mediaItems)
                        {
                            // The items inherit the vault's deletion date rather than the current
                            // time.
                            mediaItem.DeletedDate = vault.DeletedDate;
                            mediaItem.Deleted = true;
                        }
                    }
                    else
                    {
                        Log.Info($"Removing deleted and empty Vault ({vault.VaultId})");
                        context.Vaults.Remove(vault);
                    }

                    // Changes are saved per vault, so vaults handled before a failure keep their
                    // changes.
                    context.SaveChanges();
                }
            }
        }
    }
}
