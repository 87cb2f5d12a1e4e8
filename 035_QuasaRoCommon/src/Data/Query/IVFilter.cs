using System;

namespace QuasaRo.Common.Data.Query
{
    /// <summary>
    /// Base of every filter used with an <see cref="IVQuery{TFilter}"/>. Subclasses copy their own
    /// fields in a copy constructor that calls the one here, and override Clone.
    /// </summary>
    [Serializable]
    public abstract class IVFilter : IIVFilter
    {
        public int Take { get; set; }

        public int Skip { get; set; }

        protected IVFilter()
        {
        }

        protected IVFilter(IVFilter filter)
        {
            if (filter == null)
            {
                throw new ArgumentNullException(nameof(filter));
            }
            Take = filter.Take;
            Skip = filter.Skip;
        }

        public abstract object Clone();
    }
}
