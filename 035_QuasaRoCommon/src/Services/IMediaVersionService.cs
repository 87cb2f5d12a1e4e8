/*
 * Per-version operations keyed by version id: delete, comment, make current and restore;
 * GetDeletedVersions pages deleted versions with skip and take, and CleanupDeleted takes one
 * version id.
 */
using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.Common.Services
{
    public interface IMediaVersionService : IService
    {
        void Delete(int versionId);
        void SaveComment(int versionId, string comment);
        void SetCurrent(int versionId);

        IList<MediaVersion> GetDeletedVersions(int skip, int take);

        void Undelete(int versionId);
        void CleanupDeleted(int versionId);
    }
}
