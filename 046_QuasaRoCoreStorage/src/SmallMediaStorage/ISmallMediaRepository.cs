/*
 * Storage contract for small media content, keyed by media content reference id.
 */
using QuasaRo.Core.DataAccess.Repositories;

namespace QuasaRo.Core.Storage.SmallMediaStorage
{
    public interface ISmallMediaRepository : IRepository
    {
        void Create(SmallMediaContent data);
        void CreateOrUpdate(SmallMediaContent data);
        void Delete(string mediaContentReferenceId);
        SmallMediaContent Read(string mediaContentReferenceId);

    }
}
