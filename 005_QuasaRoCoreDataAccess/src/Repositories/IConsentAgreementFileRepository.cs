using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Transactions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Transactions;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public interface IConsentAgreementFileRepository : ICrudRepository<DbConsentAgreementFile, int>
    {
    }
}
