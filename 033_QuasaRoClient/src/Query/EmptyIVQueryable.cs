/*
 * Acts as a queryable that always yields no elements and is its own provider, so chained LINQ
 * operators keep returning empty queryables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace QuasaRo.Client.Query
{
    public class EmptyIVQueryable<T> : IIVQueryable<T>, IQueryProvider
    {
        private readonly List<T> _emptyList = new List<T>();

        public Type ElementType => typeof(T);

        private Expression _expression;
        /// <summary>
        /// Built lazily as a constant wrapping this instance, which becomes the root of any
        /// operator's expression tree.
        /// </summary>
        public Expression Expression => _expression ?? (_expression = Expression.Constant(this));

        public IQueryProvider Provider => this;

        public IEnumerator<T> GetEnumerator()
        {
            return _emptyList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _emptyList.GetEnumerator();
        }

        public IQueryable CreateQuery(Expression expression)
        {
            return new EmptyIVQueryable<T>();
        }

        /// <summary>
        /// The expression is ignored, so a Select to another type yields an empty queryable of
        /// TElement.
        /// </summary>
        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            return new EmptyIVQueryable<TElement>();
        }

        public object Execute(Expression expression)
        {
            return null;
        }

        public TResult Execute<TResult>(Expression expression)
        {
            // Count therefore gives 0 and First gives default rather than throwing.
            return default(TResult);
        }

    }
}
