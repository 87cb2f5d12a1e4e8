/*
 * Wraps another consent user agreement repository and forwards every call to it, publishing a
 * cache change event after writes. Reads are passed through untouched. Each write is awaited
 * first, so an exception from the inner repository skips the notification. The event type and
 * payload differ per write: a forced clean, a user and agreement id pair, or one or more media
 * item ids.
 */
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuasaRo.Core.DataAccess.Repositories
{
	internal class ConsentUserAgreementCachedRepository
		: IvCachedRepositoryBase<IConsentUserAgreementRepository>, IConsentUserAgreementRepository
	{
		public ConsentUserAgreementCachedRepository(IConsentUserAgreementRepository repository): base(repository)
		{
		}

		public virtual async Task<bool> CreateAsync(DbConsentUserAgreement cua)
		{
			// ForceClean with no payload is raised only when creation reports success. A false
			// result leaves caches as they are.
			bool res = await Repository.CreateAsync(cua);
			if (res)
			{
				//no ids as that repository logic generates new agreements when user's data is changed, lots of edge case...
				NotifyCacheChange(CacheEventType.ForceClean, null);
			}

			return res;
		}

		/// <summary>
		/// Reads like this one raise no event and return whatever the inner repository returns.
		/// </summary>
		public virtual Task<IList<DbConsentUserAgreement>> GetByUserAsync(int consentUserId) => Repository.GetByUserAsync(consentUserId);

		public virtual async Task UpdateValidToDateAsync(int consentUserId, int consentAgreementId,
			System.DateTimeOffset? validToDate)
		{
			await Repository.UpdateValidToDateAsync(consentUserId, consentAgreementId, validToDate);
			// The inner call returns no result, so this event is raised every time that call
			// completes without an exception. The user and agreement id pair is the payload.
			NotifyCacheChange(CacheEventType.ConsentUserAgreements, new ConsentUserAgreementData
			{
				ConsentUserId = consentUserId,
				ConsentAgreementId = consentAgreementId
			});
		}

		public virtual async Task UpdateStateAsync(int consentUserId, int consentAgreementId, ConsentStatus status)
		{
			await Repository.UpdateStateAsync(consentUserId, consentAgreementId, status);
			NotifyCacheChange(CacheEventType.ConsentUserAgreements, new ConsentUserAgreementData
			{
				ConsentUserId = consentUserId,
				ConsentAgreementId = consentAgreementId
			});
		}

		public virtual async Task<bool> SetMediaItemConsentUserAgreementsForConsentUserAsync(int mediaItemId,
			int consentUserId, int[] consentAgreementIds)
		{
			bool res = await Repository.SetMediaItemConsentUserAgreementsForConsentUserAsync(mediaItemId, consentUserId, consentAgreementIds);
			// Notifies only on a true result, with the single media item id as the payload.
			if (res)
			{
				NotifyCacheChange(CacheEventType.MediaItemConsentUserAgreements, mediaItemId);
			}

			return res;
		}

		public virtual async Task<bool> AddMediaItemConsentUserAgreementsForConsentUserAsync(int mediaItemId,
			int consentUserId, int[] consentAgreementIds)
		{
			bool res = await Repository.AddMediaItemConsentUserAgreementsForConsentUserAsync(mediaItemId, consentUserId, consentAgreementIds);
			if (res)
			{
				NotifyCacheChange(CacheEventType.MediaItemConsentUserAgreements, mediaItemId);
			}

			return res;
		}

		public virtual IList<DbConsentUserAgreement> GetAll() => Repository.GetAll();

		public virtual Task<IList<DbConsentUserAgreement>> GetByMediaItemAsync(int mediaItemId) =>
			Repository.GetByMediaItemAsync(mediaItemId);

		public virtual Task<IList<DbConsentUserAgreement>> GetByConsentUserAsync(int consentUserId) =>
			Repository.GetByConsentUserAsync(consentUserId);

		public virtual IList<DbConsentUserAgreement> GetByConsentUser(int consentUserId) =>
			Repository.GetByConsentUser(consentUserId);

		public virtual void DeleteAllByConsentUser(int consentUserId) => Repository.DeleteAllByConsentUser(consentUserId);

		public virtual IList<MediaItemConsentUserAgreements> GetMediaItemConsentUserAgreementsByConsentUser(
			int consentUserId) => Repository.GetMediaItemConsentUserAgreementsByConsentUser(consentUserId);

		public virtual async Task<IList<int>> RemoveMediaItemConsentUserAgreementsForConsentUserAgreementAsync(
			int consentUserId, int consentAgreementId)
		{
			IList<int> mediaItemIds =
				await Repository.RemoveMediaItemConsentUserAgreementsForConsentUserAgreementAsync(consentUserId,
					consentAgreementId);
			// This check skips notification for a null list as well as an empty one, because
			// null?.Count is null and null > 0 is false. So [] or null is returned without an
			// event, while [4, 9] raises one event carrying both ids.
			if (mediaItemIds?.Count > 0)
			{
				NotifyCacheChange(CacheEventType.MediaItemConsentUserAgreements, mediaItemIds);
			}

			return mediaItemIds;
		}
	}
}
