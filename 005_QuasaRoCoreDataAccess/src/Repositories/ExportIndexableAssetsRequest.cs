/*
 * Carries the parameters for exporting indexable assets of an original format together with the
 * formats to index. One constructor selects a page through Skip and Take, the other an explicit
 * list of asset ids. Whichever selection a constructor does not set keeps its default.
 */
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Common.Lib;
namespace QuasaRo.Core.DataAccess.Repositories
{
    public class ExportIndexableAssetsRequest
    {
        public int OriginalFormatId { get; set; }
        public IList<int> FormatsToIndex { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; }

        /// <summary>
        /// Null when the paged constructor is used.
        /// </summary>
        public IList<int> AssetId { get; set; }

        public ExportIndexableAssetsRequest(int originalFormatId, IList<int> formatsToIndex, int skip, int take)
        {
            this.OriginalFormatId = originalFormatId;
            this.FormatsToIndex = formatsToIndex;
            this.Skip = skip;
            this.Take = take;
        }

        public ExportIndexableAssetsRequest(int originalFormatId, IList<int> formatsToIndex, IList<int> assetId)
        {
            this.OriginalFormatId = originalFormatId;
            this.FormatsToIndex = formatsToIndex;
            this.AssetId = assetId;
        }
    }
}
