using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.License;
using QuasaRo.Common.Properties;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.License;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public interface IPublishedMediaContentRepository : IIvRepositoryBase
    {
        bool Create(DbPublishedMediaContentReference reference);

        void Update(DbPublishedMediaContentReference reference);

        DbPublishedMediaContentReference GetPublishedMediaContentReference(string mediaContentReferenceId, PublishInfo publishInfo);

        DbPublishedMediaContentReference GetPublishedMediaContentReference(string mediaContentReferenceId, CorePublishInfo publishInfo);

        IList<DbPublishedMediaContentReference> GetPublishedMediaContentReferenceForFormat(int mediaConversionFormatId);

        DbPublishedMediaContentReference GetPublishedMediaContentReference(string publishedMediaContentReferenceId);

        IDictionary<int, IList<DbPublishedMediaContentReference>> GetPublishedMediaContentReferenceDictionary(IEnumerable<int> versionIdList, bool includePublishDetails, bool includeRedirectedReferences);

        IList<DbPublishedMediaContentReference> GetPublishedMediaContentReference(int versionId, bool includePublishDetails, bool includeRedirectedReferences);

        void RedirectTo(string redirectFromId, string redirectToId);

        IList<DbPublishedMediaContentReference> GetForOldVersions(int versionId);

        void UnifyRegisteredPublishingSources();

        int EnsurePublishingSource(string publishingSourceIdentifier);

        IList<DbPublishingSource> GetPublishingSources();
    }
}
