/*
 * Rewrites an expression tree so that exactly one matching constant is swapped for a given item. A
 * constant matches if its type is the target type, or an IVQueryable whose first type argument is
 * that type. ReplaceConstant resets _item and _replaced before each visit, and VisitConstant reads
 * and sets them.
 */
using System;
using System.Linq.Expressions;
using QuasaRo.Client.Exceptions;

namespace QuasaRo.Client.Query.Parser
{
    public class ConstantReplacerVisitor : ExpressionVisitor
    {
        private readonly Type _type;
        private object _item;

        public ConstantReplacerVisitor(Type type)
        {
            _type = type;
        }

        private bool _replaced;

        public Expression ReplaceConstant(Expression expression, object item)
        {
            _item = item;
            _replaced = false;
            var replaced = this.Visit(expression);

            // Finding no match fails here, and a second match fails in VisitConstant, so any
            // result has exactly one replacement.
            if (!_replaced)
            {
                throw new InvalidQueryException("Constant was not replaced");
            }
            return replaced;
        }

        protected override Expression VisitConstant(ConstantExpression c)
        {
            var type = c.Type;
            if (this.IsMatchingType(type))
            {
                if (_replaced)
                {
                    throw new InvalidQueryException("Cannot replace constant more than once");
                }
                _replaced = true;
                // The new constant takes its type from the item's runtime type rather than c.Type,
                // and a null item yields type object.
                return Expression.Constant(_item);
            }

            return c;
        }

        private bool IsMatchingType(Type type)
        {
            if (type == null)
            {
                return false;
            }

            if (type == _type)
            {
                return true;
            }

            if (!type.IsGenericType)
            {
                return false;
            }

            // For example, with _type Category, a constant of type IVQueryable<Category, X>
            // matches, while any other first type argument does not.
            return type.GetGenericTypeDefinition() == typeof(IVQueryable<,>) && type.GetGenericArguments()[0] == _type;
        }
    }
}
