/*
 * A filter holding an optional vault Id. Clone copies that Id and the base state through a private
 * copy constructor.
 */
using System;

namespace QuasaRo.Common.Data.Query
{
    [Serializable]
    public class VaultStatisticsFilter : IVFilter
    {
        public int? Id { get; set; }


        public VaultStatisticsFilter()
        {

        }

        private VaultStatisticsFilter(VaultStatisticsFilter vaultStatisticsFilter):base(vaultStatisticsFilter)
        {
            this.Id = vaultStatisticsFilter.Id;
        }

        public override object Clone()
        {
            return new VaultStatisticsFilter(this);
        }
    }
}
