/*
 * Client side of the media version service. Each method forwards a version id, or a small
 * anonymous object, to the inherited Post under an operation name. Only the deleted-version
 * listing returns data; the others use the Post overload without a result type.
 */
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using System.Collections.Generic;

namespace QuasaRo.Client.Rest
{
    internal class MediaVersionServiceClientProxy : ServiceClientProxyBase, IMediaVersionService
    {
        public MediaVersionServiceClientProxy(QuasaRoClientOptions options, IAuthTokenUtil authUtil) : base(options, authUtil)
        {

        }

        public void Delete(int versionId)
        {
            Post("Delete", versionId);
        }

        public void SaveComment(int versionId, string comment)
        {
            // The payload member names versionId and comment come from the parameter names, so
            // renaming them changes the payload.
            Post("SaveComment", new { versionId, comment });
        }

        public void SetCurrent(int versionId)
        {
            Post("SetCurrent", versionId);
        }

        public IList<MediaVersion> GetDeletedVersions(int skip, int take)
        {
            // skip and take page through deleted versions and are sent as given, with no range
            // checks on the client.
            return Post<IList<MediaVersion>>("GetDeletedVersions", new { skip, take });
        }

        public void Undelete(int versionId)
        {
            Post("Undelete", versionId);
        }

        public void CleanupDeleted(int versionId)
        {
            Post("CleanupDeleted", versionId);
        }
    }
}
