/*
 * Adds bulk media deletion, either for a whole vault or for a list of item ids, to IMediaService.
 */
using QuasaRo.Core.Common.Services;
using System.Collections.Generic;

namespace QuasaRo.Core.Service
{
    internal interface IInnerMediaService : IMediaService, IServiceBase
    {
        void DeleteAllMediaItemsInVault(int vaultId);
        void DeleteMediaItemsAndExpireTrashcan(List<int> mediaItemIds);
    }
}
