using System;

namespace QuasaRo.Common.Data.Query
{
    /// <summary>
    /// Base of every query against QuasaRo. The filter is created on first read, so
    /// <c>new XQuery { Filter = { ... } }</c> works.
    /// </summary>
    [Serializable]
    public abstract class IVQuery<TFilter> : IIVQuery<TFilter> where TFilter : IVFilter, new()
    {
        private TFilter _filter;

        public TFilter Filter
        {
            get { return _filter ?? (_filter = new TFilter()); }
            set { _filter = value; }
        }

        public bool IgnoreClientCache { get; set; }

        protected IVQuery()
        {
        }

        /// <summary>
        /// The copy gets a clone of the filter, so changing one query's filter leaves the other's.
        /// </summary>
        protected IVQuery(IVQuery<TFilter> query)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }
            _filter = query._filter == null ? null : (TFilter)query._filter.Clone();
            IgnoreClientCache = query.IgnoreClientCache;
        }
    }
}
