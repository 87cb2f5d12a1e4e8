/*
 * Client-side media item query that creates its population options on first read and can convert
 * itself into the common MediaItemQuery. The conversion reuses this query's population object and
 * builds a new common filter from this query's filter.
 */
using System.Linq.Expressions;

using QuasaRo.Common.Data.Query;

namespace QuasaRo.Client.Query.Parser
{
    public class MediaItemQuery : IVQuery<MediaItemFilter>, IMediaLinqQuery
    {
        private MediaItemPopulationQuery _populate = null;
        public MediaItemPopulationQuery Populate 
        { 
            get
            {
                // The getter never returns null. If the field is unset or was set to null, the
                // first read stores a new population query, and later reads return that same
                // object.
                return this._populate ?? (this._populate = new MediaItemPopulationQuery());
            }
            set
            {
                this._populate = value;
            }
        }

        internal QuasaRo.Common.Data.Query.MediaItemQuery CreateCommonQuery()
        {
            QuasaRo.Common.Data.Query.MediaItemQuery q = new QuasaRo.Common.Data.Query.MediaItemQuery();
            q.Populate = this.Populate;
            // The client filter is passed to the common filter's constructor, so the result holds
            // the common filter type and not the derived client type.
            q.Filter = new Common.Data.Query.MediaItemFilter(this.Filter);
            return q;
        }
    }
}
