/*
 * Paging request that selects media versions whose State bits, masked by State, equal Value.
 */
using QuasaRo.Common.Data;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public class FindByStateRequest : PagedRequest
    {
	    public MediaItemStates State { get; set; }

	    public MediaItemStates Value { get; set; }
    }
}
