using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace QuasaRo.Client.Query
{
    /// <summary>
    /// Queryable whose provider turns the expression into a server query through TParser. Queries
    /// built from one root share its provider and parser.
    /// </summary>
    public class IVQueryable<T, TParser> : IIVQueryable<T>, IOrderedQueryable<T>
        where TParser : Parser.ExpressionVisitor, Parser.IIvExpressionParser
    {
        private readonly QueryProvider<T, TParser> _provider;

        public IVQueryable(IClient client, TParser parser)
        {
            _provider = new QueryProvider<T, TParser>(parser) { Client = client };
            Expression = Expression.Constant(this);
        }

        public IVQueryable(IClient client, QueryProvider<T, TParser> provider, Expression expression)
        {
            if (expression == null)
            {
                throw new ArgumentNullException(nameof(expression));
            }
            if (!typeof(IQueryable<T>).IsAssignableFrom(expression.Type))
            {
                throw new ArgumentOutOfRangeException(nameof(expression));
            }
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            _provider.Client = client;
            Expression = expression;
        }

        public Expression Expression { get; }

        public Type ElementType => typeof(T);

        public IQueryProvider Provider => _provider;

        public IEnumerator<T> GetEnumerator()
        {
            return _provider.Execute<IEnumerable<T>>(Expression).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
