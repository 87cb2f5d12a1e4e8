/*
 * Collects the per-document results of a single index operation.
 */
using System.Collections.Generic;

namespace QuasaRo.Core.Common.Search
{
    public class IndexOperationResponse
    {
        public IList<IndexDocumentResponse> Documents { get; set; }
    }
}
