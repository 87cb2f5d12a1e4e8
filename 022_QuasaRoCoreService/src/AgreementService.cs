/*
 * Exposes agreement operations as a service, with each public method first checking that the
 * caller holds the agreements-user role and throwing otherwise. After that check, work is handed
 * to the agreement repository, which maps between stored DbAgreement records and the returned
 * agreement types. Operations that change which media items belong to agreements, or that delete
 * an agreement, then queue the affected asset ids with the search service so their index entries
 * are rebuilt. File-only operations do not touch the search queue.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;

#endregion

namespace QuasaRo.Core.Service
{
    internal class AgreementService : ServiceBase, IInnerAgreementService
    {
        public AgreementService( IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory )
            : base( serviceContext, serviceFactory, repositoryFactory )
        {
        }

        #region IAgreementService Members

        /// <summary>
        /// Lists agreements matching the query, mapped to list rows.
        /// </summary>
        public virtual IList<AgreementListData> Find( AgreementQuery agreementQuery )
        {
            ThrowUnlessRole( GlobalRoles.AgreementsUser, Properties.Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements );
            IList<DbAgreement> dbAgreements = AgreementRepository.Find( agreementQuery );
            // A null repository result is not mapped; the coalesce below turns it into an empty
            // list, so callers never receive null from this method.
            var agreements = dbAgreements?.Select( a => a.ToAgreementListData() ).ToList();
            return agreements ?? new List<AgreementListData>();
        }

        public virtual Agreement GetById( int id )
        {
            ThrowUnlessRole( GlobalRoles.AgreementsUser, Properties.Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements );
            // When the repository finds no record, null is returned instead of an agreement.
            return AgreementRepository.GetById( id )?.ToAgreement();
        }

        public virtual void Delete( int id )
        {
            ThrowUnlessRole( GlobalRoles.AgreementsUser, Properties.Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements );
            // The agreement's files are removed before the agreement itself; the asset ids
            // returned by the agreement delete are then queued for reindexing.
            AgreementRepository.DeleteFilesOnAgreement( id );
            var affectedAssets = AgreementRepository.Delete( id );
            SearchService.QueueIndexAssets( affectedAssets, 2 );
        }

        public virtual Agreement Save( Agreement agreement )
        {
            ThrowUnlessRole( GlobalRoles.AgreementsUser, Properties.Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements );
            DbAgreement dbAgreement = new DbAgreement( agreement );

            // An id of 0 marks an agreement that has not been stored yet, so it is created; any
            // other id, including a negative one, goes to Update.
            if( dbAgreement.Id == 0 )
            {
                AgreementRepository.Create( dbAgreement );
            }
            else
            {
                AgreementRepository.Update( dbAgreement );
            }
            // The result is mapped from dbAgreement after the repository call, so it reflects
            // whatever state Create or Update left on that object.
            return dbAgreement.ToAgreement();
        }

        public virtual void SetMediaItemAgreements( int mediaItemId, IList<int> agreementIds )
        {
            ThrowUnlessRole( GlobalRoles.AgreementsUser, Properties.Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements );
            // Only the media item id is validated; the agreement id list goes to the repository
            // unchecked. For example, an id of 0 or -5 throws before anything is stored or queued.
            if( mediaItemId <= 0 )
            {
                throw new ArgumentException( "You must specify a valid media item id.", nameof(mediaItemId) );
            }

            AgreementRepository.SetMediaItemAgreements( mediaItemId, agreementIds );
            SearchService.QueueIndexAssets( new[] { mediaItemId }, 2 );
        }

        public virtual async Task<IList<int>> AddMediaItemsToAgreementsAsync( int agreementId, IList<int> mediaItemIds )
        {
            ThrowUnlessRole( GlobalRoles.AgreementsUser, Properties.Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements );
            var affectedMediaItems = await AgreementRepository.AddMediaItemsToAgreementsAsync( agreementId, mediaItemIds );

            // Reindexing is queued only when the repository reports at least one changed media
            // item.
            if( affectedMediaItems.Count > 0 )
            {
                SearchService.QueueIndexAssets( affectedMediaItems, 2 );
            }

            return affectedMediaItems;
        }

        public virtual async Task<IList<int>> RemoveMediaItemsFromAgreementsAsync( int agreementId, IList<int> mediaItemIds )
        {
            ThrowUnlessRole( GlobalRoles.AgreementsUser, Properties.Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements );
            var affectedMediaItems = await AgreementRepository.RemoveMediaItemsFromAgreementsAsync( agreementId, mediaItemIds );

            if( affectedMediaItems.Count > 0 )
            {
                SearchService.QueueIndexAssets( affectedMediaItems, 2 );
            }

            return affectedMediaItems;
        }

        /// <summary>
        /// Deleting a single file does not queue any assets for reindexing, unlike the membership
        /// changes above.
        /// </summary>
        public virtual void DeleteAgreementFile( Guid agreementFileId, int agreementId )
        {
            ThrowUnlessRole( GlobalRoles.AgreementsUser, Properties.Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements );
            AgreementRepository.DeleteAgreementFile( agreementFileId, agreementId );
        }

        public virtual AgreementFile GetAgreementFile( Guid agreementFileId )
        {
            ThrowUnlessRole( GlobalRoles.AgreementsUser, Properties.Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements );
            // Returns null when no file with that id is found.
            return AgreementRepository.GetAgreementFile( agreementFileId )?.ToAgreementFile();
        }

        #endregion
    }
}
