using System;

namespace QuasaRo.Common.Data.Query
{
    /// <summary>
    /// An interface to denote any filter that will be used with a <see cref="IIVQuery{TFilter}"/>
    /// </summary>
    public interface IIVFilter : ICloneable
    {
        /// <summary>
        /// Max number of items to provide
        /// </summary>
        int Take { get; set; }

        /// <summary>
        /// Number of items to skip
        /// </summary>
        int Skip { get; set; }
    }
}
