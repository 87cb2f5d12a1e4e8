using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Data.Query;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Extensions;
using QuasaRo.Core.Interfaces;
using System.Collections.Generic;
using System.Data.Entity;
using System.Transactions;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public class GetMediaContentReferencesInStoreRequest : PagedRequest
    {
        public int MediaStorageTypeId { get; set; }
        public bool PopulateMediaVersion { get; set; }

        public IList<int> VersionId { get; set; }
    }

    public class PagedRequest
    {
        public int Skip { get; set; }
        public int Take { get; set; }
    }
}
