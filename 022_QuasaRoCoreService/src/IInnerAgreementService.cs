/*
 * Extends IAgreementService with asynchronous adding and removing of media item ids on one
 * agreement, each returning a list of ints.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using QuasaRo.Common.Services;

namespace QuasaRo.Core.Service
{
    public interface IInnerAgreementService : IAgreementService
    {
        Task<IList<int>> AddMediaItemsToAgreementsAsync(int agreementId, IList<int> mediaItemIds);
        Task<IList<int>> RemoveMediaItemsFromAgreementsAsync(int agreementId, IList<int> mediaItemIds);
    }
}
