using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;

namespace QuasaRo.Client.Query
{
    public class QueryProvider<T, TParser> : ClientQueryProviderBase<TParser> where TParser : Parser.ExpressionVisitor, Parser.IIvExpressionParser
    {
        public QueryProvider(TParser parser)
            : base(parser)
        {
        }

        public override IQueryable CreateQuery(Expression expression)
        {
            try
            {
                //seems to be called when a child of T is returned by the query, e.g. Include or select on the same type as the query, e.g. not Any that return bool  
                return (IQueryable)Activator.CreateInstance(typeof(IVQueryable<T, TParser>), new object[] { Client, this, expression });
            }
            catch (TargetInvocationException tie)
            {
                // Reflection wraps constructor exceptions in TargetInvocationException; rethrowing
                // the inner one gives callers the original exception type, though its stack trace
                // is reset here.
                throw tie.InnerException;
            }
        }

        public override IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            // Only T or a base of T is accepted, because the returned queryable always yields T;
            // Select to another type ends up in the exception below.
            if (typeof(TElement).IsAssignableFrom(typeof(T)))
            {
                // The cast through object is needed since the compiler cannot relate
                // IVQueryable<T, TParser> to IQueryable<TElement>.
                return (IQueryable<TElement>)(object)new IVQueryable<T, TParser>(this.Client, this, expression);
            }

            throw new NotSupportedException(string.Format("Cannot create a query for element {0}. This class is not the same or a base as the provider supported type {1}", typeof(TElement).FullName, typeof(T).FullName));
        }
    }
}
