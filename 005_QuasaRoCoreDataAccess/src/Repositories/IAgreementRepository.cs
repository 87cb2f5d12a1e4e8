using System.Collections.Generic;
using System.Threading.Tasks;
using QuasaRo.Common.Data.Query;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
	/// <summary>
	/// Defines repository class for agreement
	/// </summary>
	public interface IAgreementRepository : IIvRepositoryBase
	{
		/// <summary>
		/// Finds agreements by 
		/// </summary>
		IList<DbAgreement> Find(AgreementQuery agreementQuery);
		/// <summary>
		/// Gets an agreement by ID.
		/// </summary>
		DbAgreement GetById(int agreementId);
		/// <summary>
		/// Creates the specified agreement.
		/// </summary>
		void Create(DbAgreement agreement);
		/// <summary>
		/// Updates the specified agreement.
		/// </summary>
		void Update(DbAgreement agreement);
		/// <summary>
		/// Deletes an agreement.
		/// </summary>
		int[] Delete(int id);

		/// <summary>
		/// Updates agreement of media item.
		/// </summary>
		void SetMediaItemAgreements(int mediaItemId, IList<int> agreementIds);

		/// <summary>
		/// Add media items to an agreement and set state of new media items to Added.
		/// </summary>
		/// <param name="agreementId">Id of agreement for new medias are wanted to attach.</param>
		/// <param name="mediaItemIds">Id of media items.</param>
		/// <returns>Ids of affected media items.</returns>
		Task<IList<int>> AddMediaItemsToAgreementsAsync(int agreementId, IList<int> mediaItemIds);

		/// <summary>
		/// Deletes the agreement file from file storage.
		/// </summary>
		void DeleteAgreementFile(System.Guid agreementFileId, int agreementId);
		/// <summary>
		/// Deletes all the agreement files of an agreement.
		/// </summary>
		void DeleteFilesOnAgreement(int agreementId);

		/// <summary>
		/// Gets an agreement file by it's ID.
		/// </summary>
		/// <param name="agreementFileId">Id of the agreement file</param>
		DbAgreementFile GetAgreementFile(System.Guid agreementFileId);

		/// <summary>
		/// Removes media items from agreements and set state of media items back to Available.
		/// Only items marked with state Added are affected by this operation. 
		/// </summary>
		/// <param name="agreementId">Id of agreement for media._items have to be removed.</param>
		/// <param name="mediaItemIds">Ids of media items whose state is wanted to be changed.</param>
		/// <returns>Ids of affected media items.</returns>
		Task<IList<int>> RemoveMediaItemsFromAgreementsAsync(int agreementId, IList<int> mediaItemIds);
	}
}
