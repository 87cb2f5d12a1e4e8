/*
 * Entity Framework repository for media version rows. Each public method opens its own context
 * through CreateContext and disposes it before returning. Flag edits go through ModifyState, which
 * saves only when the state actually changes. Both Update overloads end in
 * HandleNameChangeAndSaveChanges, which saves and then raises cache events. Deletion is a soft
 * Deleted flag that Undelete can reverse, and CleanUpDeleted later removes the row and its content
 * references with raw SQL. Delete, Undelete and CleanUpDeleted all refuse to touch a media item's
 * current version.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Exceptions;
using QuasaRo.Core.Configuration;

namespace QuasaRo.Core.DataAccess.Repositories
{
	// ReSharper disable once ClassCanBeSealed.Global
	internal class MediaVersionRepository : IvRepositoryBase, IMediaVersionRepository
	{
		/// <summary>
		/// MediaItem must be loaded eagerly through Include because the context is disposed before
		/// the caller sees the entity. Without it, Find is used, and both paths return null for an
		/// unknown id.
		/// </summary>
		public virtual DbMediaVersion Get(int id, bool populateMediaItem)
		{
			using(var dataContext=CreateContext())
			{
				if (populateMediaItem)
				{
					return dataContext.MediaVersions.Include("MediaItem").FirstOrDefault(v => v.Id == id);
				}

				return dataContext.MediaVersions.Find(id);
			}
		}

		/// <summary>
		/// Contains becomes an SQL IN list, so an empty list yields an empty result. Ids with no
		/// row are simply absent from the result.
		/// </summary>
		public virtual IList<DbMediaVersion> Get(IList<int> versionId)
		{
			using (var dataContext = CreateContext())
			{
				return dataContext.MediaVersions.Where(v=> versionId.Contains(v.Id)).ToList();
			}
		}

		/// <summary>
		/// Loads the version, computes the new state from the current one and writes only on a real
		/// change. It returns false when nothing changed, so callers can tell whether the call had
		/// any effect.
		/// </summary>
		private bool ModifyState(int id, Func<MediaItemStates, MediaItemStates> stateFunc)
		{
			using (var context = this.CreateContext())
			{
				var version = context.MediaVersions.Find(id);
				if (version == null)
				{
					throw new QuasaRoCoreException($"No version with id {id} exists");
				}
				var newState = stateFunc(version.State);
				if (version.State == newState)
				{
					return false;
				}
				version.State = newState;
				context.SaveChanges();

				return true;
			}
		}

		/// <summary>
		/// ORs the given bits in. For example, adding OriginalContentStored to a version that
		/// already has it returns false and saves nothing.
		/// </summary>
		public virtual bool AddState(int id, MediaItemStates state)
		{
			return ModifyState(id, s => s | state);
		}

		/// <summary>
		/// Clears the given bits with AND NOT; returns false when none of them were set.
		/// </summary>
		public virtual bool RemoveState(int id, MediaItemStates state)
		{
			return ModifyState(id, s => s & ~state);
		}

		/// <summary>
		/// Replaces the whole flag value rather than combining bits, unlike AddState and
		/// RemoveState.
		/// </summary>
		public virtual bool SetState(int id, MediaItemStates state)
		{
			using (var context = this.CreateContext())
			{
				var version = context.MediaVersions.Find(id);
				if (version == null)
				{
					throw new QuasaRoCoreException("No version with id " + id + " exists");
				}
				if (version.State == state)
				{
					return false;
				}
				version.State = state;
				context.SaveChanges();

				return true;
			}
		}

		/// <summary>
		/// Rejects an unset MediaItemId before touching the database.
		/// </summary>
		public virtual void Create(DbMediaVersion mediaVersion)
		{
			if(mediaVersion.MediaItemId == 0)
			{
				throw new QuasaRoCoreException("MediaItemId must be assigned");
			}
			
			using (var dataContext = this.CreateContext())
			{
				// Work around for cyclic relationship between Metadata, Language and MetadataDefinition
				if (mediaVersion.Metadata != null)
				{
					foreach (var metadata in mediaVersion.Metadata)
					{
						// Each metadata entry's Language and MetadataDefinition are registered
						// with the context before Add, so Add does not add them again along with
						// the version.
						dataContext.MarkDetachedObjectAsUnchanged(metadata.Language);
						dataContext.MarkDetachedObjectAsUnchanged(metadata.MetadataDefinition);
					}
				}
				dataContext.MediaVersions.Add(mediaVersion);
				dataContext.SaveChanges();
			}
		}

		/// <summary>
		/// The callback mutates the tracked entity in place. The name is captured before the
		/// callback runs so the rename check in HandleNameChangeAndSaveChanges can compare old and
		/// new.
		/// </summary>
		public virtual void Update(int id, Action<DbMediaVersion> action)
		{
			using (var context = CreateContext())
			{
				var originalVersion = context.MediaVersions.Find(id);
				if (originalVersion == null)
				{
					throw new ArgumentException($"No MediaVersion with id {id} was found.", nameof(id));
				}
				var oldName = originalVersion.Name;
				action(originalVersion);

				HandleNameChangeAndSaveChanges(originalVersion, oldName, context);
			}
		}

		/// <summary>
		/// Saves a caller-built, possibly detached entity. The stored name is read first through a
		/// separate context, because the incoming entity already carries the new name.
		/// </summary>
		public virtual void Update(DbMediaVersion mediaVersion)
		{
			var originalVersion = this.Get(mediaVersion.Id, populateMediaItem: false);
			using (var dataContext = this.CreateContext())
			{
				if (mediaVersion.Metadata != null)
				{
					foreach (var metadata in mediaVersion.Metadata)
					{
						// Related objects are marked unchanged so that only the version row itself
						// is written as modified.
						dataContext.MarkDetachedObjectAsUnchanged(metadata);
					}
				}
				if (mediaVersion.MediaContentReferences != null)
				{
					foreach (var mediaContentReference in mediaVersion.MediaContentReferences)
					{
						dataContext.MarkDetachedObjectAsUnchanged(mediaContentReference);
					}
				}
				if (mediaVersion.MediaItem != null)
				{
					dataContext.MarkDetachedObjectAsUnchanged(mediaVersion.MediaItem);
				}

				if (dataContext.Entry(mediaVersion).State == EntityState.Detached)
				{
					dataContext.MediaVersions.Attach(mediaVersion);
				}
				dataContext.MarkUnchangedObjectAsModified(mediaVersion);

				HandleNameChangeAndSaveChanges(mediaVersion, originalVersion.Name, dataContext);
			}
		}

		/// <summary>
		/// Trims the name, renames content references to match a changed name, saves, and only then
		/// publishes cache events. A null name stays null, and the comparison tolerates null on
		/// either side.
		/// </summary>
		private void HandleNameChangeAndSaveChanges(DbMediaVersion mediaVersion, string oldName,
			IVContext context)
		{
			var mediaContentReferenceIds = new List<string>();
			var redirectedLocationsPublishedMediaContentReferenceIds = new List<string>();

			mediaVersion.Name = mediaVersion.Name?.Trim();

			if (!object.Equals(mediaVersion.Name, oldName))
			{
				// Only the base name is carried over and each reference keeps its own extension.
				// For example, renaming to "holiday.png" turns a reference "photo.tif" into
				// "holiday.tif".
				var basename = Path.GetFileNameWithoutExtension(mediaVersion.Name);
				foreach (var mediaContentReferenceForCurrentVersion in context.MediaContentReferences
					.Where(m => m.VersionId == mediaVersion.Id)
					.Include(m=>m.PublishedMediaContentReferences)
					.ToList())
				{
					// The comparison is case-sensitive ordinal. References whose base name already
					// matches are left alone and produce no event.
					if (!String.Equals(basename,
						Path.GetFileNameWithoutExtension(mediaContentReferenceForCurrentVersion.Name)))
					{
						mediaContentReferenceForCurrentVersion.Name = basename +
						                                              Path.GetExtension(
							                                              mediaContentReferenceForCurrentVersion.Name);
						//Nuke MediaInformation of image scan since it contains the filename
						if (mediaContentReferenceForCurrentVersion.MediaInformation != null)
						{
							mediaContentReferenceForCurrentVersion.MediaInformation = null;
						}

						// Only published references that actually had MediaInformation are cleared
						// and queued for a redirect event.
						foreach (var version in mediaContentReferenceForCurrentVersion.PublishedMediaContentReferences)
						{
							if (version.MediaInformation != null)
							{
								version.MediaInformation = null;
								redirectedLocationsPublishedMediaContentReferenceIds.Add(version.PublishedMediaContentReferenceId);
							}
						}

						mediaContentReferenceIds.Add(mediaContentReferenceForCurrentVersion.MediaContentReferenceId);
					}
				}
			}

			// EF update failures are rethrown as the core's own concurrency and update exceptions,
			// keeping the original as the inner exception.
			try
			{
				context.SaveChanges();
			}
			catch (DbUpdateConcurrencyException ex)
			{
				throw new DatabaseConcurrencyException(ex.Message, ex);
			}
			catch (DbUpdateException ex)
			{
				throw new DatabaseUpdateException(ex.Message, ex);
			}

			// Events are sent only after a successful save; a failed save throws above, so no
			// notification goes out.
			foreach (var mediaContentReferenceId in mediaContentReferenceIds)
			{
				CacheEventHub.Instance.Notify(this, CacheEventType.MediaContentReferenceNameChanged, mediaContentReferenceId);
			}

			foreach (var publishedMediaContentReferenceId in redirectedLocationsPublishedMediaContentReferenceIds)
			{
				CacheEventHub.Instance.Notify(this, CacheEventType.RedirectedMediaContentNameChanged, publishedMediaContentReferenceId);
			}
		}

		public virtual void Alter(int oldMediaVersion, int newMediaVersion)
		{
		}

        /// <summary>
        /// Keyset paging: pass the last id returned to get the next page; only non-deleted versions
        /// whose original content is stored and without a content hash are returned.
        /// </summary>
        public virtual List<DbMediaVersion> FindItemsWithoutContentHash(int lastMediaVersionId, int take)
        {
            using (var dataContext = this.CreateContext())
            {
                // A version must have the OriginalContentStored bit set; other bits are ignored. A
                // take of 0 returns an empty list.
                return dataContext.MediaVersions.Where(m => m.Deleted == false && 
                                                            m.Id > lastMediaVersionId && 
                                                            m.ContentHashId == null &&
                                                            (m.State & MediaItemStates.OriginalContentStored) == MediaItemStates.OriginalContentStored)
                    .OrderBy(m => m.Id)
                    .Take(take)
                    .ToList();
            }
        }

        /// <summary>
        /// Soft delete: only sets Deleted. MediaItem is included because its CurrentVersionId is
        /// checked. Deleting an already deleted version succeeds again.
        /// </summary>
        public virtual void Delete(int id)
		{
			using (var dataContext = this.CreateContext())
			{
				var version = dataContext.MediaVersions.Include("MediaItem")
					.FirstOrDefault(m => m.Id == id);
				if (version == null)
				{
					throw new ArgumentException("There does not exist a media version with that id");
				}
				if (version.MediaItem.CurrentVersionId == version.Id)
				{
					throw new QuasaRoCoreException("Cannot delete the current media version");
				}
				version.Deleted = true;

				dataContext.SaveChanges();
			}
		}

		public virtual int? GetMaxId()
		{
			using (var dataContext = this.CreateContext())
			{
				// Returns null when the table is empty.
				return dataContext.MediaVersions.OrderByDescending(m => m.Id).FirstOrDefault()?.Id;
			}
		}

		/// <summary>
		/// The page is an id range, not a row count. For example, start 100 and size 50 covers ids
		/// 100–149, so gaps in ids give fewer rows.
		/// </summary>
		public virtual List<DbMediaVersion> List(int startVersionId, int pageSize)
		{
			using (var dataContext = this.CreateContext())
			{
				return dataContext.MediaVersions
					.Where(v => v.Id >= startVersionId && v.Id < startVersionId + pageSize)
					.OrderBy(v => v.Id)
					.ToList();
			}
		}

		public virtual List<DbMediaVersion> ListDeleted(bool excludeCurrentVersion, bool populateMediaItem, int skip, int take)
		{
			using (var dataContext = this.CreateContext())
			{
				// Read-only query, so results are not tracked.
				var query = dataContext.MediaVersions.AsNoTracking()
					.Where(v => v.Deleted);

				if (excludeCurrentVersion)
				{
					query = query.Where(v => v.Id != v.MediaItem.CurrentVersionId);
				}

				if (populateMediaItem)
				{
					query = query.Include(v => v.MediaItem);
				}

				// LINQ to Entities requires the OrderBy before Skip, and it also keeps paging
				// stable.
				return query.OrderBy(v => v.Id)
					.Skip(skip)
					.Take(take)
					.ToList();
			}
		}


		/// <summary>
		/// The current-version check runs before the Deleted check. A missing media item passes the
		/// check, and a version that is not deleted is a silent no-op.
		/// </summary>
		public virtual void Undelete(int versionId)
		{
			using (var dataContext = CreateContext())
			{
				var version = dataContext.MediaVersions.Find(versionId);
				if (version == null)
				{
					throw new QuasaRoCoreException($"Cannot undelete version {versionId}. It does not exist.");
				}
				var mediaItem = dataContext.MediaItems.Find(version.MediaItemId);
				if (mediaItem?.CurrentVersionId == version.Id)
				{
					throw new QuasaRoCoreException($"Cannot undelete current version {version.Id} for media item {version.MediaItemId}");
				}
				if (!version.Deleted)
				{
					return;
				}
				version.Deleted = false;
				dataContext.SaveChanges();
			}
		}

		/// <summary>
		/// Permanently removes a soft-deleted version. It returns quietly if the row is already
		/// gone, so repeated calls are harmless.
		/// </summary>
		public virtual void CleanUpDeleted(int versionId)
		{
			using (var dataContext = this.CreateContext())
			{
				var version = dataContext.MediaVersions.Find(versionId);
				if (version == null)
				{
					// allow cleanup if version have already been removed.
					return;
				}
				var mediaItem = dataContext.MediaItems.Find(version.MediaItemId);
				if (mediaItem?.CurrentVersionId == version.Id)
				{
					throw new QuasaRoCoreException($"Cannot cleanup current version {version.Id} for media item {version.MediaItemId}");
				}
				if (!version.Deleted)
				{
					throw new QuasaRoCoreException(
						$"Cannot cleanup version {versionId} since it is not marked as deleted");
				}

				var mediaReferencesToDelete = dataContext.MediaContentReferences
					.Where(r=>r.VersionId == versionId)
					.Select(m=>m.MediaContentReferenceId)
					.ToArray();

				// This timeout applies to the raw SQL commands below.
				dataContext.Database.CommandTimeout = ApplicationSettings.Instance.DatabaseCommandTimeout;

				// Each command builds its own @p0..@pN parameters, one per reference id, because a
				// SqlParameter cannot belong to two commands.
				if (mediaReferencesToDelete.Length > 0)
				{
					// Published references on doomed content references that redirect to another
					// published reference are moved to that target's content reference, so they
					// survive the deletes below.
					dataContext.Database.ExecuteSqlCommand(@"UPDATE p1 SET p1.MediaContentReferenceId = p2.MediaContentReferenceId
    FROM PublishedMediaContentReferences p1
    INNER JOIN PublishedMediaContentReferences p2 on p1.RedirectTo=p2.PublishedMediaContentReferenceId
    WHERE p1.MediaContentReferenceId IN (" + Enumerable.Range(0, mediaReferencesToDelete.Length).Select(i => $"@p{i}").Csv() + ")",
						mediaReferencesToDelete.Cast<object>().Select((m, i) => new SqlParameter($"@p{i}", m)).ToArray()
						);

					// Any redirect pointing at a published reference that still belongs to a
					// doomed content reference is cleared before that row is deleted.
					dataContext.Database.ExecuteSqlCommand(@"UPDATE PublishedMediaContentReferences SET RedirectTo=NULL
        WHERE RedirectTo IN (
            SELECT PublishedMediacontentReferenceId
            FROM PublishedMediaContentReferences  p
WHERE MediaContentReferenceId IN (" + Enumerable.Range(0, mediaReferencesToDelete.Length).Select(i => $"@p{i}").Csv() + "))",
						mediaReferencesToDelete.Cast<object>().Select((m, i) => new SqlParameter($"@p{i}", m)).ToArray());

					// Only after those redirects are cleared are the remaining published
					// references deleted, followed by the content references themselves.
					dataContext.Database.ExecuteSqlCommand(@"DELETE FROM PublishedMediaContentReferences
WHERE MediaContentReferenceId IN (" + Enumerable.Range(0, mediaReferencesToDelete.Length).Select(i => $"@p{i}").Csv() + ")",
						mediaReferencesToDelete.Cast<object>().Select((m, i) => new SqlParameter($"@p{i}", m)).ToArray());

					dataContext.Database.ExecuteSqlCommand(@"DELETE FROM MediaContentReferences
WHERE MediaContentReferenceId IN (" + Enumerable.Range(0, mediaReferencesToDelete.Length).Select(i => $"@p{i}").Csv() + ")",
						mediaReferencesToDelete.Cast<object>().Select((m, i) => new SqlParameter($"@p{i}", m)).ToArray());
				}

				// The version row is deleted even when it had no content references.
				dataContext.Database.ExecuteSqlCommand(@"DELETE FROM MediaVersions WHERE Id=@id", new SqlParameter("@id", versionId));
			}
		}

		/// <summary>
		/// Matches versions where (State &amp; mask) equals Value. For example, mask A|B with Value
		/// A selects versions that have A set and B clear. Skip and Take are applied only when
		/// positive, so 0 means no limit.
		/// </summary>
		public virtual IList<DbMediaVersion> FindByState(FindByStateRequest request)
		{
			using (var dataContext = this.CreateContext())
			{
				IQueryable<DbMediaVersion> query =
					dataContext.MediaVersions.Where(v =>
						(v.State & request.State) == request.Value).OrderBy(v => v.Id).AsQueryable();
				if (request.Skip > 0)
				{
					query = query.Skip(request.Skip);
				}
				if (request.Take > 0)
				{
					query = query.Take(request.Take);
				}
				return query.ToList();
			}
		}
	}
}
