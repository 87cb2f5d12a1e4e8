/*
 * Permanently removes consent users already marked deleted, one user per transaction. Each user's
 * removal also covers the media items tied to their agreements, the agreements themselves and the
 * matching audit history. The repository is asked for the next deleted user again and again, so
 * the loop ends only when it returns null. Each pass therefore has to remove its user, which
 * DeletePermanently does at the end of the scope. The scheduler attribute registers the job under
 * the JobId constant.
 */
using System.Collections.Generic;
using System.Linq;
using System.Transactions;

using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Scheduler;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Transactions;

namespace QuasaRo.Core.Service.Jobs
{
    [ScheduledJob(Id = JobId)]
    public sealed class CleanUpConsentUserJob : ScheduledJob2Base
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(CleanUpConsentUserJob));

        public const string JobId = "CleanUpConsentUserJob";
        public override void Run(ICancellationToken cancellationToken)
        {
            Log.Info("Cleanup consent users started");
            IConsentUserRepository consentUserRepository = IVObjectFactory.GetInstance<IConsentUserRepository>();
            IConsentUserAgreementRepository consentUserAgreementRepository = IVObjectFactory.GetInstance<IConsentUserAgreementRepository>();
            IMediaItemRepository mediaItemRepository = IVObjectFactory.GetInstance<IMediaItemRepository>();
            IInnerMediaService innerMediaService = IVObjectFactory.GetInstance<IInnerMediaService>();
            IInnerMediaContentService innerMediaContentService = IVObjectFactory.GetInstance<IInnerMediaContentService>();
            IAuditHistoryRepository auditRepository = IVObjectFactory.GetInstance<IAuditHistoryRepository>();

            while (true)
            {
                DbConsentUser user = consentUserRepository.GetNextDeleted();
                if (user == null)
                    break;

                // A failure anywhere below leaves the scope without Complete, so that user's
                // changes roll back and the exception ends the whole run, leaving later users for
                // the next run.
                using (var scope = new CoreTransactionScope(TransactionScopeOption.Required, System.Data.IsolationLevel.Unspecified))
                {
                    // Several agreements can point to the same media item, so the ids are
                    // de-duplicated and then sorted ascending.
                    List<int> mediaItemIds = consentUserAgreementRepository.GetMediaItemConsentUserAgreementsByConsentUser(user.Id)
                                                                           .Select(m => m.MediaItemId).Distinct().OrderBy(i => i).ToList();

                    innerMediaService.DeleteMediaItemsAndExpireTrashcan(mediaItemIds);
                    innerMediaContentService.CleanUpDeletedContent();

                    // Checks that the media deletion took effect before the user's agreements are
                    // removed; any item still present aborts this user's transaction.
                    foreach (int id in mediaItemIds)
                    {
                        if (!mediaItemRepository.IsMediaItemRemoved(id))
                            throw new QuasaRoCoreException($"MediaItem {id} was not removed");
                    }

                    consentUserAgreementRepository.DeleteAllByConsentUser(user.Id);
                    AuditHistoryRequest auditRequest = AuditHistoryRequest.Create<DbConsentUser>(user.Id);
                    auditRepository.DeleteMatchingRecords(auditRequest);
                    // The second request targets agreement audit rows for the same user id, and
                    // IgnoreKey2Value is set so the match does not depend on a second key value.
                    auditRequest = AuditHistoryRequest.Create<DbConsentUserAgreement>(user.Id);
                    auditRequest.IgnoreKey2Value = true;
                    auditRepository.DeleteMatchingRecords(auditRequest);

                    consentUserRepository.DeletePermanently(user.Id);

                    scope.Complete();
                    // Cache listeners are notified after each committed user, not once at the end
                    // of the run.
                    CacheEventHub.Instance.Notify(this, CacheEventType.ConsentUsersChanged);
                }
            }
            Log.Info("Cleanup consent users completed");
        }
    }
}
