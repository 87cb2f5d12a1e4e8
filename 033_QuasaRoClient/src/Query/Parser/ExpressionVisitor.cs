using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;

namespace QuasaRo.Client.Query.Parser
{
    /// <summary>
    /// Base visitor for the query parsers. Path holds the node types from the current node up to the
    /// root (the current node on top). A visit that gives null removes the node: a unary node or a
    /// lambda whose operand or body was removed is removed too.
    /// </summary>
    public abstract class ExpressionVisitor
    {
        protected Stack<ExpressionType> Path { get; } = new Stack<ExpressionType>();

        public virtual Expression Visit(Expression exp)
        {
            if (exp == null)
            {
                return null;
            }
            Path.Push(exp.NodeType);
            try
            {
                switch (exp.NodeType)
                {
                    case ExpressionType.Negate:
                    case ExpressionType.NegateChecked:
                    case ExpressionType.Not:
                    case ExpressionType.Convert:
                    case ExpressionType.ConvertChecked:
                    case ExpressionType.ArrayLength:
                    case ExpressionType.Quote:
                    case ExpressionType.TypeAs:
                    case ExpressionType.UnaryPlus:
                        return VisitUnary((UnaryExpression)exp);
                    case ExpressionType.Add:
                    case ExpressionType.AddChecked:
                    case ExpressionType.Subtract:
                    case ExpressionType.SubtractChecked:
                    case ExpressionType.Multiply:
                    case ExpressionType.MultiplyChecked:
                    case ExpressionType.Divide:
                    case ExpressionType.Modulo:
                    case ExpressionType.Power:
                    case ExpressionType.And:
                    case ExpressionType.AndAlso:
                    case ExpressionType.Or:
                    case ExpressionType.OrElse:
                    case ExpressionType.LessThan:
                    case ExpressionType.LessThanOrEqual:
                    case ExpressionType.GreaterThan:
                    case ExpressionType.GreaterThanOrEqual:
                    case ExpressionType.Equal:
                    case ExpressionType.NotEqual:
                    case ExpressionType.Coalesce:
                    case ExpressionType.ArrayIndex:
                    case ExpressionType.RightShift:
                    case ExpressionType.LeftShift:
                    case ExpressionType.ExclusiveOr:
                        return VisitBinary((BinaryExpression)exp);
                    case ExpressionType.TypeIs:
                        return VisitTypeIs((TypeBinaryExpression)exp);
                    case ExpressionType.Conditional:
                        return VisitConditional((ConditionalExpression)exp);
                    case ExpressionType.Constant:
                        return VisitConstant((ConstantExpression)exp);
                    case ExpressionType.Parameter:
                        return VisitParameter((ParameterExpression)exp);
                    case ExpressionType.MemberAccess:
                        return VisitMemberAccess((MemberExpression)exp);
                    case ExpressionType.Call:
                        return VisitMethodCall((MethodCallExpression)exp);
                    case ExpressionType.Lambda:
                        return VisitLambda((LambdaExpression)exp);
                    case ExpressionType.New:
                        return VisitNew((NewExpression)exp);
                    case ExpressionType.NewArrayInit:
                    case ExpressionType.NewArrayBounds:
                        return VisitNewArray((NewArrayExpression)exp);
                    case ExpressionType.Invoke:
                        return VisitInvocation((InvocationExpression)exp);
                    case ExpressionType.MemberInit:
                        return VisitMemberInit((MemberInitExpression)exp);
                    case ExpressionType.ListInit:
                        return VisitListInit((ListInitExpression)exp);
                    default:
                        throw new NotSupportedException($"Unhandled expression type: '{exp.NodeType}'");
                }
            }
            finally
            {
                Path.Pop();
            }
        }

        protected virtual Expression VisitUnary(UnaryExpression u)
        {
            var operand = Visit(u.Operand);
            if (operand == null)
            {
                return null;
            }
            if (operand != u.Operand)
            {
                return Expression.MakeUnary(u.NodeType, operand, u.Type, u.Method);
            }
            return u;
        }

        protected virtual Expression VisitBinary(BinaryExpression b)
        {
            var left = Visit(b.Left);
            var right = Visit(b.Right);
            var conversion = Visit(b.Conversion);
            if (left != b.Left || right != b.Right || conversion != b.Conversion)
            {
                if (b.NodeType == ExpressionType.Coalesce && b.Conversion != null)
                {
                    return Expression.Coalesce(left, right, conversion as LambdaExpression);
                }
                return Expression.MakeBinary(b.NodeType, left, right, b.IsLiftedToNull, b.Method);
            }
            return b;
        }

        protected virtual Expression VisitTypeIs(TypeBinaryExpression b)
        {
            var expr = Visit(b.Expression);
            return expr != b.Expression ? Expression.TypeIs(expr, b.TypeOperand) : b;
        }

        protected virtual Expression VisitConstant(ConstantExpression c)
        {
            return c;
        }

        protected virtual Expression VisitConditional(ConditionalExpression c)
        {
            var test = Visit(c.Test);
            var ifTrue = Visit(c.IfTrue);
            var ifFalse = Visit(c.IfFalse);
            if (test != c.Test || ifTrue != c.IfTrue || ifFalse != c.IfFalse)
            {
                return Expression.Condition(test, ifTrue, ifFalse);
            }
            return c;
        }

        protected virtual Expression VisitParameter(ParameterExpression p)
        {
            return p;
        }

        protected virtual Expression VisitMemberAccess(MemberExpression m)
        {
            var exp = Visit(m.Expression);
            return exp != m.Expression ? Expression.MakeMemberAccess(exp, m.Member) : m;
        }

        protected virtual Expression VisitMethodCall(MethodCallExpression m)
        {
            var obj = Visit(m.Object);
            IEnumerable<Expression> args = VisitExpressionList(m.Arguments);
            if (obj != m.Object || args != m.Arguments)
            {
                return Expression.Call(obj, m.Method, args);
            }
            return m;
        }

        protected virtual ReadOnlyCollection<Expression> VisitExpressionList(ReadOnlyCollection<Expression> original)
        {
            return VisitExpressionListWithCallback(original, null);
        }

        /// <summary>
        /// Visits each expression of the list. visitItem (index, count) decides whether an item is
        /// visited or kept as it is; callback (index, count) runs after each item. The original
        /// list is returned when nothing changed.
        /// </summary>
        protected virtual ReadOnlyCollection<Expression> VisitExpressionListWithCallback(ReadOnlyCollection<Expression> original, Action<int, int> callback, Func<int, int, bool> visitItem = null)
        {
            List<Expression> list = null;
            for (int i = 0, n = original.Count; i < n; i++)
            {
                var p = visitItem == null || visitItem(i, n) ? Visit(original[i]) : original[i];
                callback?.Invoke(i, n);
                if (list != null)
                {
                    list.Add(p);
                }
                else if (p != original[i])
                {
                    list = new List<Expression>(n);
                    for (var j = 0; j < i; j++)
                    {
                        list.Add(original[j]);
                    }
                    list.Add(p);
                }
            }
            return list != null ? list.AsReadOnly() : original;
        }

        protected virtual MemberBinding VisitBinding(MemberBinding binding)
        {
            switch (binding.BindingType)
            {
                case MemberBindingType.Assignment:
                    var assignment = (MemberAssignment)binding;
                    var e = Visit(assignment.Expression);
                    return e != assignment.Expression ? Expression.Bind(assignment.Member, e) : assignment;
                case MemberBindingType.MemberBinding:
                    var memberBinding = (MemberMemberBinding)binding;
                    var bindings = VisitBindingList(memberBinding.Bindings);
                    return bindings != memberBinding.Bindings ? Expression.MemberBind(memberBinding.Member, bindings) : memberBinding;
                case MemberBindingType.ListBinding:
                    var listBinding = (MemberListBinding)binding;
                    var initializers = VisitElementInitializerList(listBinding.Initializers);
                    return initializers != listBinding.Initializers ? Expression.ListBind(listBinding.Member, initializers) : listBinding;
                default:
                    throw new NotSupportedException($"Unhandled binding type '{binding.BindingType}'");
            }
        }

        protected virtual IEnumerable<MemberBinding> VisitBindingList(ReadOnlyCollection<MemberBinding> original)
        {
            List<MemberBinding> list = null;
            for (int i = 0, n = original.Count; i < n; i++)
            {
                var b = VisitBinding(original[i]);
                if (list != null)
                {
                    list.Add(b);
                }
                else if (b != original[i])
                {
                    list = new List<MemberBinding>(original.Take(i)) { b };
                }
            }
            return (IEnumerable<MemberBinding>)list ?? original;
        }

        protected virtual IEnumerable<ElementInit> VisitElementInitializerList(ReadOnlyCollection<ElementInit> original)
        {
            List<ElementInit> list = null;
            for (int i = 0, n = original.Count; i < n; i++)
            {
                var initializer = original[i];
                var arguments = VisitExpressionList(initializer.Arguments);
                var init = arguments != initializer.Arguments ? Expression.ElementInit(initializer.AddMethod, arguments) : initializer;
                if (list != null)
                {
                    list.Add(init);
                }
                else if (init != initializer)
                {
                    list = new List<ElementInit>(original.Take(i)) { init };
                }
            }
            return (IEnumerable<ElementInit>)list ?? original;
        }

        protected virtual Expression VisitLambda(LambdaExpression lambda)
        {
            var body = Visit(lambda.Body);
            if (body == null)
            {
                return null;
            }
            return body != lambda.Body ? Expression.Lambda(lambda.Type, body, lambda.Parameters) : lambda;
        }

        protected virtual NewExpression VisitNew(NewExpression nex)
        {
            IEnumerable<Expression> args = VisitExpressionList(nex.Arguments);
            if (args == nex.Arguments)
            {
                return nex;
            }
            return nex.Members != null ? Expression.New(nex.Constructor, args, nex.Members) : Expression.New(nex.Constructor, args);
        }

        protected virtual Expression VisitMemberInit(MemberInitExpression init)
        {
            var n = VisitNew(init.NewExpression);
            var bindings = VisitBindingList(init.Bindings);
            return n != init.NewExpression || bindings != init.Bindings ? Expression.MemberInit(n, bindings) : init;
        }

        protected virtual Expression VisitListInit(ListInitExpression init)
        {
            var n = VisitNew(init.NewExpression);
            var initializers = VisitElementInitializerList(init.Initializers);
            return n != init.NewExpression || initializers != init.Initializers ? Expression.ListInit(n, initializers) : init;
        }

        protected virtual Expression VisitNewArray(NewArrayExpression na)
        {
            IEnumerable<Expression> exprs = VisitExpressionList(na.Expressions);
            if (exprs == na.Expressions)
            {
                return na;
            }
            var elementType = na.Type.GetElementType();
            return na.NodeType == ExpressionType.NewArrayInit ? Expression.NewArrayInit(elementType, exprs) : Expression.NewArrayBounds(elementType, exprs);
        }

        protected virtual Expression VisitInvocation(InvocationExpression iv)
        {
            IEnumerable<Expression> args = VisitExpressionList(iv.Arguments);
            var expr = Visit(iv.Expression);
            return args != iv.Arguments || expr != iv.Expression ? Expression.Invoke(expr, args) : iv;
        }
    }
}
