/*
 * Serves consent-user agreements. Each public call first passes a role or consent-user check
 * inherited from ConsentServiceBase, then reads or writes through the user-agreement, agreement
 * and consent-user repositories. Reads come either from the ApplicationInstance cache or from the
 * repository, mapped to data objects. Writes that change agreement states go through one private
 * helper. That helper locks the affected agreements, creates missing user-agreement records or
 * updates their valid-to date, and triggers the consent e-mail job when a record was created.
 * Changes to media item links then queue the affected assets for search indexing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using IServiceFactory = QuasaRo.Common.Services.IServiceFactory;
using QuasaRo.Core.DataAccess;

namespace QuasaRo.Core.Service
{
    internal class ConsentUserAgreementService : ConsentServiceBase, IInnerConsentUserAgreementService
    {
        public ConsentUserAgreementService(IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory)
            : base(serviceContext, serviceFactory, repositoryFactory)
        {
        }

        public virtual ConsentUserAgreementData Get(IConsentUserAgreementKey key)
        {
            // Served from the in-memory ApplicationInstance rather than the repository, so this
            // lookup costs no database round trip.
            ThrowUnlessRole(GlobalRoles.AgreementsUser);
            return ApplicationInstance.GetConsentUserAgreement(key);
        }

        public virtual async Task<List<ConsentUserAgreement>> GetByUserAsync(int consentUserId)
        {
            // Uses a consent-user-or-administrator check instead of the AgreementsUser role used
            // by the other readers; SetAgreementStatusAsync calls this method too, so its caller
            // must also pass this check.
            this.ThrowUnlessConsentUserOrAgreementsAdministrator(consentUserId);
            return (await ConsentUserAgreementRepository.GetByUserAsync(consentUserId)).Select(c => c.ToConsentUserAgreement()).ToList();
        }

        public virtual async Task SetAgreementStatusAsync(int consentUserId, int consentAgreementId, ConsentStatus status)
        {
            ThrowUnlessConsentUser(consentUserId);

            // The status is written first so that the reload below already sees it.
            await ConsentUserAgreementRepository.UpdateStateAsync(consentUserId, consentAgreementId, status);

            // Setting NotSet can never make the set complete, so the reload is skipped for it.
            if (status != ConsentStatus.NotSet)
            {
                var cuas = await GetByUserAsync(consentUserId);

                // The e-mail status is reset only once every agreement has a status; e.g. with
                // agreements 1, 2 and 3 where 3 is still NotSet, nothing is reset until 3 is
                // answered.
                if (cuas.All(a => a.Status != ConsentStatus.NotSet))
                {
                    await ConsentUserRepository.UpdateAsync(consentUserId, dbCu =>
                        dbCu.UpdateInfo(i =>
                            i.ResetEmailStatus()
                        ));
                }
            }
        }

        public virtual async Task<List<ConsentUserAgreementData>> GetByMediaItemAsync(int mediaItemId)
        {
            ThrowUnlessRole(GlobalRoles.AgreementsUser);
            return (await ConsentUserAgreementRepository.GetByMediaItemAsync(mediaItemId)).Select(c => c.ToConsentUserAgreementData()).ToList();
        }

        public virtual async Task<List<ConsentUserAgreementData>> GetByConsentUserAsync(int consentUserId)
        {
            ThrowUnlessRole(GlobalRoles.AgreementsUser);
            return (await ConsentUserAgreementRepository.GetByConsentUserAsync(consentUserId)).Select(c => c.ToConsentUserAgreementData()).ToList();
        }

        public virtual async Task<IList<ConsentAgreementState>> GetConsentAgreementStates(int mediaItemId, int consentUserId)
        {
            ThrowUnlessRole(GlobalRoles.AgreementsUser);

            // States come only from this user's cached agreements, so an agreement with no cached
            // entry is absent from the result even if the media item links it.
            var states = ApplicationInstance.ConsentUserAgreements.Values.Where(cua => cua.ConsentUserId == consentUserId).Select(cua => new ConsentAgreementState
            {
                ConsentAgreementId = cua.ConsentAgreementId,
                ValidToDate = cua.ValidToDate,
                Status = cua.Status,
                Archived = cua.Archived,
            }).ToList();

            // Marks which of the user's agreements are attached to this media item; e.g. user
            // agreements 3, 5 and 7, with the media item linking the user to 5, give three states
            // with only 5 Selected.
            foreach (var dbConsentUserAgreement in (await ConsentUserAgreementRepository.GetByMediaItemAsync(mediaItemId)).Where(m => m.ConsentUserId == consentUserId))
            {
                var state = states.FirstOrDefault(s => s.ConsentAgreementId == dbConsentUserAgreement.ConsentAgreementId);
                if (state is not null)
                {
                    state.Selected = true;
                }
            }

            return states;
        }

        public virtual async Task SetConsentAgreementStateAsync(int mediaItemId, int consentUserId, ConsentAgreementState[] consentAgreementStates)
        {
            ThrowUnlessRole(GlobalRoles.AgreementsUser);

            // Agreement records are brought up to date before the media item is linked to them.
            await UpdateConsentUserAgreementStatesAsync(consentUserId, consentAgreementStates);

            var consentAgreementIds = consentAgreementStates.Select(c => c.ConsentAgreementId).ToArray();

            // The repository's return value decides whether this media item is queued for search
            // indexing.
            if (await ConsentUserAgreementRepository.SetMediaItemConsentUserAgreementsForConsentUserAsync(mediaItemId, consentUserId, consentAgreementIds))
            {
                SearchService.QueueIndexAssets(new[] { mediaItemId }, 2);
            }
        }

        public virtual async Task AddConsentAgreementStateAsync(int mediaItemId, int consentUserId, ConsentAgreementState[] consentAgreementStates)
        {
            ThrowUnlessRole(GlobalRoles.AgreementsUser);

            await UpdateConsentUserAgreementStatesAsync(consentUserId, consentAgreementStates);

            var consentAgreementIds = consentAgreementStates.Select(c => c.ConsentAgreementId).ToArray();

            // Same flow as SetConsentAgreementStateAsync, differing only in the repository call
            // used for the media item links.
            if (await ConsentUserAgreementRepository.AddMediaItemConsentUserAgreementsForConsentUserAsync(mediaItemId, consentUserId, consentAgreementIds))
            {
                SearchService.QueueIndexAssets(new[] { mediaItemId }, 2);
            }
        }

        /// <summary>
        /// Shared by both media-item methods and the single-state overload; it never touches media
        /// item links or the search index.
        /// </summary>
        private async Task UpdateConsentUserAgreementStatesAsync(int consentUserId, ConsentAgreementState[] consentAgreementStates)
        {
            // Duplicate agreement ids are collapsed so that each agreement is locked once.
            var consentAgreementsIds = consentAgreementStates.Select(c => c.ConsentAgreementId).Distinct().ToList();
            await ConsentAgreementRepository.EnsureLockedAsync(consentAgreementsIds);

            bool triggerProcessQueuedOperationsJob = false;

            if (consentAgreementStates is not null && consentAgreementStates.Length > 0)
            {
                // Read once before the loop, so records created in this loop are not in the list
                // for later states.
                var dbConsentUserAgreements = await ConsentUserAgreementRepository.GetByConsentUserAsync(consentUserId);

                foreach (var cua in consentAgreementStates)
                {
                    // SingleOrDefault throws if more than one stored record matches both the user
                    // and the agreement.
                    var dbConsentUserAgreement = dbConsentUserAgreements.SingleOrDefault(d => d.ConsentUserId == consentUserId && d.ConsentAgreementId == cua.ConsentAgreementId);
                    if (dbConsentUserAgreement is null)
                    {
                        // Only the ids and the valid-to date are taken from the incoming state;
                        // its Status, Selected and Archived values are not copied here.
                        var newDbConsentUserAgreement = new DbConsentUserAgreement
                        {
                            ConsentUserId = consentUserId,
                            ConsentAgreementId = cua.ConsentAgreementId,
                            ValidToDate = cua.ValidToDate,
                        };
                        if (await ConsentUserAgreementRepository.CreateAsync(newDbConsentUserAgreement))
                        {
                            // Created a new ConsentUserAgreement triggers
                            triggerProcessQueuedOperationsJob = true;
                        }
                    }
                    else
                    {
                        // An existing record gets only its valid-to date changed, and only when
                        // the date differs, so an equal date costs no write.
                        if (dbConsentUserAgreement.ValidToDate != cua.ValidToDate)
                        {
                            await ConsentUserAgreementRepository.UpdateValidToDateAsync(consentUserId, cua.ConsentAgreementId, cua.ValidToDate);
                        }
                    }
                }
            }

            // Runs only after at least one new record was created; the invite status is reset
            // before the e-mail job is triggered.
            if (triggerProcessQueuedOperationsJob)
            {
                await ConsentUserRepository.UpdateAsync(consentUserId, dbUser =>
                    dbUser.UpdateInfo(i => i.ResetConsentInviteStatus()));

                IVObjectFactory.GetInstance<IScheduledJobEngine>().TriggerJob("ConsentUserEmailJob");
            }
        }

        public virtual async Task SetConsentAgreementStateAsync(int consentUserId, int consentAgreementId, ConsentAgreementState consentAgreementState)
        {
            ThrowUnlessRole(GlobalRoles.AgreementsUser);
            // The id given as a parameter overwrites whatever id the caller put in the state
            // object, and that object is changed in place.
            consentAgreementState.ConsentAgreementId = consentAgreementId;

            await UpdateConsentUserAgreementStatesAsync(consentUserId, new[] { consentAgreementState });
        }

        public virtual async Task DeleteConsentAgreementStateAsync(int consentUserId, int consentAgreementId)
        {
            ThrowUnlessRole(GlobalRoles.AgreementsUser);

            // The repository returns the asset ids whose links were removed; a null or empty
            // result queues nothing.
            var indexAssetIds = await ConsentUserAgreementRepository.RemoveMediaItemConsentUserAgreementsForConsentUserAgreementAsync(consentUserId, consentAgreementId);
            if (indexAssetIds is not null && indexAssetIds.Count > 0)
            {
                SearchService.QueueIndexAssets(indexAssetIds, 2);
            }
        }

    }
}
