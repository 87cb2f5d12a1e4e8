/*
 * A query with no members of its own, typed to VaultStatisticsFilter.
 */
using System;

namespace QuasaRo.Common.Data.Query
{
    [Serializable]
    public class VaultStatisticsQuery : IVQuery<VaultStatisticsFilter>
    {

    }
}
