/*
 * Inspects LINQ expression trees for the query parser. It recognises "member == value"
 * comparisons, extracts the value side and converts it to a requested type, and maps calls such as
 * Take, Where or SearchFor onto EnumerableExtensionMethod values. It also turns those values back
 * into closed System.Linq.Enumerable methods. To extract a value, Convert nodes are stripped, the
 * side holding the named member is found, and the other side is read as a constant or compiled and
 * invoked. GetValue then converts it by enum parsing, a TypeConverter or Convert.ChangeType.
 * GetIEnumerableExtensionMethod closes a private generic helper over runtime types, and that
 * helper reads the MethodInfo out of a dummy lambda's body. Every member is static and no state is
 * kept between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using QuasaRo.Client.Exceptions;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.Reflection;

namespace QuasaRo.Client.Query.Parser
{
    internal static class ExpressionTreeHelpers
    {
        #region Called from parser
        /// <summary>
        /// Returns true only for an Equal node in which exactly one side, after Convert nodes are
        /// stripped, is the named member; for example x.Id == 5 and 5 == x.Id both match "Id". Any
        /// other node type returns false before any cast is attempted.
        /// </summary>
        internal static bool IsMemberEqualsValueExpression(Expression exp, Type declaringType, string memberName)
        {
            if (exp.NodeType != ExpressionType.Equal)
            {
                return false;
            }
            else
            {
                // The cast cannot fail because an Equal node is always a BinaryExpression.
                var be = (BinaryExpression)exp;
                var leftConformsToMember = ExpressionTreeHelpers.IsSpecificMemberExpression(be.Left, declaringType, memberName);
                var rightConformsToMember = ExpressionTreeHelpers.IsSpecificMemberExpression(be.Right, declaringType, memberName);
                if (leftConformsToMember && rightConformsToMember)
                {
                    // With the member on both sides there is no value side to read, so this throws
                    // instead of picking one.
                    throw new Exception("Cannot have 'member' == 'member' in an expression!");
                }
                else
                {
                    return leftConformsToMember || rightConformsToMember;
                }
            }
        }
        /// <summary>
        /// The selector body must itself be a MemberExpression; a body wrapped in a Convert node
        /// fails the cast, unlike the selector overload of GetValueFromEqualsExpression, which
        /// unwraps one Convert.
        /// </summary>
        internal static bool IsSpecificMemberExpression<T, TKey>(Expression exp, Expression<Func<T, TKey>> selector)
        {
            var memberExpression = (MemberExpression)selector.Body;
            var declaringType = memberExpression.Member.DeclaringType;
            var memberName = memberExpression.Member.Name;
            return IsSpecificMemberExpression(exp, declaringType, memberName);
        }
        /// <summary>
        /// The match is one-directional: a member declared on a base type matches when
        /// declaringType is that base or a type derived from it. If Id is declared on Base, passing
        /// Derived gives Base.IsAssignableFrom(Derived), which is true. A member declared on
        /// Derived does not match when Base is passed.
        /// </summary>
        internal static bool IsSpecificMemberExpression(Expression exp, Type declaringType, string memberName)
        {
            exp = RemoveConvert(exp);
            return exp is MemberExpression && ((MemberExpression)exp).Member.DeclaringType.IsAssignableFrom(declaringType) && ((MemberExpression)exp).Member.Name == memberName;
        }
        /// <summary>
        /// Expression trees for comparisons on enum or nullable members usually wrap operands in
        /// Convert nodes. The loop peels any number of them, so Convert(Convert(x.Id)) becomes
        /// x.Id, while ConvertChecked and other unary nodes are left in place.
        /// </summary>
        internal static Expression RemoveConvert(Expression exp)
        {
            while (true)
            {
                var unaryExpression = exp as UnaryExpression;
                if (unaryExpression != null && unaryExpression.NodeType == ExpressionType.Convert)
                {
                    exp = unaryExpression.Operand;
                }
                else
                {
                    break;
                }
            }
            return exp;
        }
        /// <summary>
        /// T is the result type and may differ from the selector's key type. The selector body may
        /// be a member or exactly one Convert around a member; anything else raises
        /// InvalidQueryException. Only the member's declaring type and name are passed on.
        /// </summary>
        internal static T GetValueFromEqualsExpression<T, TElement, TKey>(BinaryExpression be, Expression<Func<TElement, TKey>> selector)
        {
            var memberExpression = selector.Body as MemberExpression;
            if (memberExpression == null)
            {
                var unaryExpression = selector.Body as UnaryExpression;
                if (unaryExpression != null && unaryExpression.NodeType == ExpressionType.Convert)
                {
                    memberExpression = unaryExpression.Operand as MemberExpression;
                }
            }
            if (memberExpression == null)
            {
                throw new InvalidQueryException("Cannot get member from selector " + selector);
            }
            var declaringType = memberExpression.Member.DeclaringType;
            var memberName = memberExpression.Member.Name;
            return GetValueFromEqualsExpression<T>(be, declaringType, memberName);
        }
        /// <summary>
        /// Convenience overload for when the value should be returned as the selector's own key
        /// type.
        /// </summary>
        internal static TKey GetValueFromEqualsExpression<TElement, TKey>(BinaryExpression be, Expression<Func<TElement, TKey>> selector)
        {
            return GetValueFromEqualsExpression<TKey, TElement, TKey>(be, selector);
        }
        /// <summary>
        /// The core extraction step, which requires an Equal node with the named member on one side
        /// and throws otherwise. Here the declaring types match in either direction, which is
        /// looser than IsSpecificMemberExpression. For x.Id == 5, the left side is member Id, so
        /// the right side, the constant 5, is evaluated and passed through GetValue&lt;T&gt;.
        /// </summary>
        internal static T GetValueFromEqualsExpression<T>(BinaryExpression be, Type memberDeclaringType, string memberName)
        {
            if (be.NodeType != ExpressionType.Equal)
            {
                throw new Exception("There is a bug in this program.");
            }
            Expression leftExp = be.Left, rightExp = be.Right;
            leftExp = ExpressionTreeHelpers.RemoveConvert(leftExp);
            rightExp = ExpressionTreeHelpers.RemoveConvert(rightExp);
            // The member may be on either side of the ==. When the left side does not match the
            // member, the right side is examined.
            if (leftExp.NodeType == ExpressionType.MemberAccess)
            {
                var member = (MemberExpression)leftExp;
                var memberDeclaringType2 = member.Member.DeclaringType;
                if (memberDeclaringType2 != null && (memberDeclaringType.IsAssignableFrom(memberDeclaringType2) || memberDeclaringType2.IsAssignableFrom(memberDeclaringType)) && member.Member.Name == memberName)
                {
                    // The left side is tried first, so when it matches, the right side is never
                    // inspected.
                    return GetValueFromExpression<T>(rightExp);
                }
            }
            if (rightExp.NodeType == ExpressionType.MemberAccess)
            {
                var member = (MemberExpression)rightExp;
                var memberDeclaringType2 = member.Member.DeclaringType;
                if (memberDeclaringType2 != null && (memberDeclaringType.IsAssignableFrom(memberDeclaringType2) || memberDeclaringType2.IsAssignableFrom(memberDeclaringType)))
                {
                    if (member.Member.Name == memberName)
                    {
                        return GetValueFromExpression<T>(leftExp);
                    }
                }
            }
            // This is reached when neither side names the member, for example when the member is
            // hidden under a node other than Convert.
            throw new Exception("There is a bug in this program.");
        }
        /// <summary>
        /// Member accesses, such as a captured local read through its closure object, and method
        /// calls are evaluated by compiling a parameterless lambda and invoking it. An expression
        /// that still refers to a lambda parameter cannot be compiled this way. The compiled result
        /// is cast straight to T without GetValue, so it must already be a T; for example, a boxed
        /// int cannot be unboxed as long.
        /// </summary>
        internal static T GetValueFromExpression<T>(Expression expression)
        {
            if (expression.NodeType == ExpressionType.MemberAccess || expression.NodeType == ExpressionType.Call)
            {
                var f = Expression.Lambda(expression).Compile();
                return (T)f.DynamicInvoke();
            }
            if (expression.NodeType == ExpressionType.Constant)
            {
                // Constants are the only branch that goes through GetValue and is therefore
                // converted, not just cast.
                return GetValue<T>(((ConstantExpression)expression).Value);
            }
            // Array initialisers, such as new[] { 1, 2 }, are built by running the compiled
            // lambda, which yields the array object.
            if (expression.NodeType == ExpressionType.NewArrayInit)
            {
                var f = Expression.Lambda(expression).Compile();
                return (T)f.DynamicInvoke();
            }
            // Any other node type, such as arithmetic or object creation, is rejected here.
            throw new InvalidQueryException($"The expression type {expression.NodeType} is not supported to obtain a value.");
        }
        /// <summary>
        /// A null value gives default(T), which is null for reference and nullable types and zero
        /// for other value types. Nullable&lt;X&gt; is reduced to X before conversion, and the
        /// boxed X produced later unboxes into the nullable T.
        /// </summary>
        internal static T GetValue<T>(object v)
        {
            if (v == null)
            {
                return default(T);
            }
            var type = typeof(T);
            if (ReflectionUtil.IsNullable(type))
            {
                type = ReflectionUtil.GetNullableValueType(typeof(T));
            }
            if (type.IsEnum)
            {
                // Parsing v.ToString() accepts both names and numbers; for example, the int 2
                // becomes "2", which parses to the enum member with value 2.
                return (T)Enum.Parse(type, v.ToString());
            }
            else
            {
                // A TypeConverter is tried before a plain cast. For T = Guid and a string value,
                // the Guid converter parses the string.
                var tc = TypeDescriptor.GetConverter(type);
                if (tc != null && tc.CanConvertFrom(v.GetType()))
                {
                    return (T)tc.ConvertFrom(v);
                }
                else if (v is T)
                {
                    return (T)v;
                }
                else
                {
                    // This is the last resort; for example, int 5 with T = long becomes 5L.
                    // Convert.ChangeType throws InvalidCastException for values that do not
                    // implement IConvertible.
                    return (T)Convert.ChangeType(v, type);
                }
            }
        }
        /// <summary>
        /// Runtime Type values cannot be used as generic arguments directly, so the private
        /// overload is found by its single EnumerableExtensionMethod parameter, closed with
        /// elementType and selectorType, and invoked. Exceptions thrown inside arrive wrapped in
        /// TargetInvocationException.
        /// </summary>
        internal static MethodInfo GetIEnumerableExtensionMethod(Type elementType, Type selectorType, EnumerableExtensionMethod method)
        {
            if (selectorType == null)
            {
                // Only OrderBy and OrderByDescending use the key type. Any type serves for the
                // other methods, and int fills the second generic argument so that
                // MakeGenericMethod gets two.
                selectorType = typeof(int);
            }
            return typeof(ExpressionTreeHelpers)
                .GetMethod(nameof(GetIEnumerableExtensionMethod), BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(EnumerableExtensionMethod) }, null)
                .MakeGenericMethod(new Type[]
                {
                    elementType,
                    selectorType
                })
                .Invoke(null, new object[]
                {
                    method
                }) as MethodInfo;
        }
        #endregion
        #region Helper
        /// <summary>
        /// Writes a lambda calling the wanted Enumerable method so that overload resolution picks
        /// the exact overload, then returns the MethodInfo from the lambda body, already closed
        /// over T. For example, Where with x =&gt; false selects the Func&lt;T,bool&gt; overload,
        /// and Where2 with (x, i) =&gt; false selects the indexed Func&lt;T,int,bool&gt; one. None
        /// of these lambdas is ever executed.
        /// </summary>
        private static MethodInfo GetIEnumerableExtensionMethod<T, TKey>(EnumerableExtensionMethod method)
        {
            //T: element type of list
            //TKey: type of the property to order by
            // dummy setup to use the given method
            Expression<Func<IEnumerable<T>, IEnumerable<T>>> expLambdaFilter = null;
            // Methods returning a sequence go into expLambdaFilter, and methods returning one
            // element go into expLambdaGet, because the two lambda result types differ.
            Expression<Func<IEnumerable<T>, T>> expLambdaGet = null;
            switch (method)
            {
                case EnumerableExtensionMethod.Where:
                    expLambdaFilter = list => list.Where(x => false);
                    break;
                case EnumerableExtensionMethod.Where2:
                    expLambdaFilter = list => list.Where((x, i) => false);
                    break;
                case EnumerableExtensionMethod.OrderBy:
                    {
                        // OrderBy is built by hand from reflection, with TKey taken from the
                        // runtime key type.
                        var listParameter = Expression.Parameter(typeof(IEnumerable<T>), "list");
                        // Single requires exactly one candidate: the generic OrderBy with
                        // parameters (IEnumerable<TSource>, Func<TSource,TKey>) returning
                        // IOrderedEnumerable<TSource>. This rules out the overload that also takes
                        // an IComparer.
                        var operation = (typeof(Enumerable)
                            .GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
                            .Single(m =>
                                       m.Name == nameof(Enumerable.OrderBy)
                                    && m.IsGenericMethodDefinition == true
                                    && m.IsStatic == true
                                    && m.GetGenericArguments().Length == 2
                                    && m.GetParameters().Length == 2
                                    && m.ReturnType == typeof(IOrderedEnumerable<>).MakeGenericType(m.GetGenericArguments()[0])
                                    && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[]
                                    {
                                        typeof (IEnumerable<>).MakeGenericType(m.GetGenericArguments()[0]),
                                        typeof (Func<,>).MakeGenericType(m.GetGenericArguments()[0],
                                        m.GetGenericArguments()[1])
                                    })))
                            .MakeGenericMethod(typeof(T), typeof(TKey));

                        // x is the parameter of the key selector, whose body is the constant
                        // default(TKey). It is never evaluated; only the call shape matters.
                        var x = Expression.Parameter(typeof(T), "x");
                        expLambdaFilter = Expression.Lambda<Func<IEnumerable<T>, IEnumerable<T>>>(
                                    Expression.Call(
                                        null,
                                        operation,
                                        new Expression[]
                                        {
                                            listParameter,
                                            Expression.Lambda<Func<T, TKey>>(Expression.Constant(default(TKey), typeof(TKey)), x)
                                        }),
                                    listParameter);
                    }
                    break;
                // Identical to the OrderBy case except for the method name searched for.
                case EnumerableExtensionMethod.OrderByDescending:
                    {
                        var listParameter = Expression.Parameter(typeof(IEnumerable<T>), "list");
                        var operation = (typeof(Enumerable)
                            .GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
                            .Single(m =>
                                       m.Name == nameof(Enumerable.OrderByDescending)
                                    && m.IsGenericMethodDefinition == true
                                    && m.IsStatic == true
                                    && m.GetGenericArguments().Length == 2
                                    && m.GetParameters().Length == 2
                                    && m.ReturnType == typeof(IOrderedEnumerable<>).MakeGenericType(m.GetGenericArguments()[0])
                                    && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[]
                                    {
                                        typeof (IEnumerable<>).MakeGenericType(m.GetGenericArguments()[0]),
                                        typeof (Func<,>).MakeGenericType(m.GetGenericArguments()[0],
                                        m.GetGenericArguments()[1])
                                    })))
                            .MakeGenericMethod(typeof(T), typeof(TKey));

                        var x = Expression.Parameter(typeof(T), "x");
                        expLambdaFilter = Expression.Lambda<Func<IEnumerable<T>, IEnumerable<T>>>(
                                Expression.Call(
                                    null,
                                    operation,
                                    new Expression[]
                                    {
                                        listParameter,
                                        Expression.Lambda<Func<T, TKey>>(Expression.Constant(default(TKey), typeof(TKey)), x)
                                    }),
                                listParameter);
                    }
                    break;
                case EnumerableExtensionMethod.Take:
                    // The 0 arguments to Take and Skip are irrelevant; they only make the call
                    // expression well-formed.
                    expLambdaFilter = list => list.Take(0);
                    break;
                case EnumerableExtensionMethod.Skip:
                    expLambdaFilter = list => list.Skip(0);
                    break;
                case EnumerableExtensionMethod.FirstOrDefault:
                    expLambdaGet = list => list.FirstOrDefault();
                    break;
                case EnumerableExtensionMethod.FirstOrDefaultWithPredicate:
                    // The x => false predicate selects the overload taking Func<T,bool>; the same
                    // applies to the other WithPredicate cases.
                    expLambdaGet = list => list.FirstOrDefault(x => false);
                    break;
                case EnumerableExtensionMethod.Single:
                    expLambdaGet = list => list.Single();
                    break;
                case EnumerableExtensionMethod.SingleWithPredicate:
                    expLambdaGet = list => list.Single(x => false);
                    break;
                case EnumerableExtensionMethod.SingleOrDefault:
                    expLambdaGet = list => list.SingleOrDefault();
                    break;
                case EnumerableExtensionMethod.SingleOrDefaultWithPredicate:
                    expLambdaGet = list => list.SingleOrDefault(x => false);
                    break;
                case EnumerableExtensionMethod.First:
                    expLambdaGet = list => list.First();
                    break;
                case EnumerableExtensionMethod.FirstWithPredicate:
                    expLambdaGet = list => list.First(x => false);
                    break;
                default:
                    // Values with no case here, such as Include, SearchFor, WhereCustom or
                    // Unknown, end up in this exception.
                    throw new NotImplementedException("Lookup for method " + method.ToString() + " is not implemented");
            }
            // Each case assigns exactly one of the two lambdas. Its body is the outer method call,
            // while the inner predicate lambda is only an argument of that call.
            MethodCallExpression expMethodCall = null;
            if (expLambdaFilter != null)
            {
                expMethodCall = expLambdaFilter.Body as MethodCallExpression;
            }
            if (expLambdaGet != null)
            {
                expMethodCall = expLambdaGet.Body as MethodCallExpression;
            }
            if (expMethodCall == null)
            {
                throw new ApplicationException($"GetIEnumerableExtensionMethod failed, could not find a MethodCall for method {method}");
            }
            return expMethodCall.Method;
        }
        /// <summary>
        /// A null or empty parameterTypes array means a name-only match. Otherwise the first
        /// parameter, the source the extension method is called on, is skipped. A null entry acts
        /// as a wildcard that matches any type but still counts toward the length. So new Type[1]
        /// matches First(source, predicate) but not First(source), because 1 - 1 is not 1.
        /// </summary>
        internal static bool MatchExtensionMethod(MethodInfo method, string name, params Type[] parameterTypes)
        {
            if (method == null)
            {
                throw new ArgumentNullException(nameof(method));
            }
            if (method.Name != name)
            {
                return false; // short circuit an easy check first
            }
            if (parameterTypes == null)
            {
                return true;
            }
            if (parameterTypes.Length == 0)
            {
                return true;
            }
            var parameters = method.GetParameters();
            if (parameters.Length - 1 != parameterTypes.Length)
            {
                return false;
            }
            for (int i = 0; i < parameterTypes.Length; i++)
            {
                var paramAType = parameterTypes[i];
                if (paramAType != null)
                {
                    // Index i + 1 skips the source parameter so that parameterTypes lines up with
                    // the remaining parameters.
                    var paramBType = parameters[i + 1].ParameterType;
                    if (paramAType != paramBType)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Reads the argument at index 1, the first one after the source, which must be a
        /// ConstantExpression. A captured variable appears as a member access and is rejected with
        /// InvalidQueryException. The value is cast to T, so a type mismatch throws
        /// InvalidCastException before assignValue is called.
        /// </summary>
        internal static void ReplaceMethodExpression<T>(IList<Expression> arguments, Action<T> assignValue)
        {
            var constantExpression = arguments[1] as ConstantExpression;
            if (constantExpression == null)
            {
                throw new InvalidQueryException("SearchFor has not a constant argument as expression");
            }
            var searchString = (T)constantExpression.Value;
            assignValue(searchString);
        }
        /// <summary>
        /// Names are tested in a fixed order and the first match wins. Standard names use nameof on
        /// Queryable, so calls to the same-named Enumerable methods match too, because only names
        /// and parameter types are compared. For First, FirstOrDefault, Single and SingleOrDefault,
        /// the one-extra-parameter check separates the predicate overload. That overload can still
        /// be reported as the plain variant when the supplied argument list does not have exactly
        /// two entries or holds null at index 1. In that case the caller's list is changed by
        /// removing index 1.
        /// </summary>
        internal static EnumerableExtensionMethod CalculateExtensionMethod(MethodInfo method, List<Expression> arguments)
        {
            if (MatchExtensionMethod(method, "Include"))
            {
                return EnumerableExtensionMethod.Include;
            }
            if (MatchExtensionMethod(method, nameof(Queryable.Take)))
            {
                return EnumerableExtensionMethod.Take;
            }
            if (MatchExtensionMethod(method, nameof(Queryable.Skip)))
            {
                return EnumerableExtensionMethod.Skip;
            }
            if (MatchExtensionMethod(method, "SearchFor"))
            {
                return EnumerableExtensionMethod.SearchFor;
            }
            if (MatchExtensionMethod(method, "Resize"))
            {
                return EnumerableExtensionMethod.Resize;
            }
            if (MatchExtensionMethod(method, "Crop"))
            {
                return EnumerableExtensionMethod.Crop;
            }
            if (MatchExtensionMethod(method, "ApplyEffects"))
            {
                return EnumerableExtensionMethod.ApplyEffects;
            }
            if (MatchExtensionMethod(method, "UseFormat"))
            {
                return EnumerableExtensionMethod.UseFormat;
            }
            if (MatchExtensionMethod(method, "IgnoreClientCache"))
            {
                return EnumerableExtensionMethod.IgnoreClientCache;
            }
            if (MatchExtensionMethod(method, "UsedOn"))
            {
                return EnumerableExtensionMethod.UsedOn;
            }
            if (MatchExtensionMethod(method, "InCollection"))
            {
                return EnumerableExtensionMethod.InCollection;
            }
            if (MatchExtensionMethod(method, "InAgreement"))
            {
                return EnumerableExtensionMethod.InAgreement;
            }
            if (MatchExtensionMethod(method, "InConsentUserAgreement"))
            {
                return EnumerableExtensionMethod.InConsentUserAgreement;
            }
            if (MatchExtensionMethod(method, "WithConsentUserAgreement"))
            {
                return EnumerableExtensionMethod.WithConsentUserAgreement;
            }
            if (MatchExtensionMethod(method, "InConsentUser"))
            {
                return EnumerableExtensionMethod.InConsentUser;
            }
            if (MatchExtensionMethod(method, "IsPublished"))
            {
                return EnumerableExtensionMethod.IsPublished;
            }
            if (MatchExtensionMethod(method, "DisableHtml"))
            {
                return EnumerableExtensionMethod.DisableHtml;
            }
            if (MatchExtensionMethod(method, "SetItems"))
            {
                return EnumerableExtensionMethod.SetItems;
            }
            if (MatchExtensionMethod(method, nameof(Queryable.OrderBy)))
            {
                return EnumerableExtensionMethod.OrderBy;
            }
            if (MatchExtensionMethod(method, nameof(Queryable.OrderByDescending)))
            {
                return EnumerableExtensionMethod.OrderByDescending;
            }
            // For example, arguments [source, predicate] give FirstOrDefaultWithPredicate, while
            // [source, null] loses the null and gives FirstOrDefault. Passing null for arguments
            // always gives the predicate variant here.
            if (MatchExtensionMethod(method, nameof(Queryable.FirstOrDefault), new Type[1]))
            {
                if (arguments != null)
                {
                    if (arguments.Count != 2 || arguments[1] == null)
                    {
                        arguments.RemoveAt(1);
                        return EnumerableExtensionMethod.FirstOrDefault;
                    }
                }
                return EnumerableExtensionMethod.FirstOrDefaultWithPredicate;
            }
            // This name-only test catches FirstOrDefault(source), whose parameter count failed the
            // check above.
            if (MatchExtensionMethod(method, nameof(Queryable.FirstOrDefault)))
            {
                return EnumerableExtensionMethod.FirstOrDefault;
            }
            if (MatchExtensionMethod(method, nameof(Queryable.First), new Type[1]))
            {
                if (arguments != null)
                {
                    if (arguments.Count != 2 || arguments[1] == null)
                    {
                        arguments.RemoveAt(1);
                        return EnumerableExtensionMethod.First;
                    }
                }
                return EnumerableExtensionMethod.FirstWithPredicate;
            }
            if (MatchExtensionMethod(method, nameof(Queryable.First)))
            {
                return EnumerableExtensionMethod.First;
            }
            if (MatchExtensionMethod(method, nameof(Queryable.Single), new Type[1]))
            {
                if (arguments != null)
                {
                    if (arguments.Count != 2 || arguments[1] == null)
                    {
                        arguments.RemoveAt(1);
                        return EnumerableExtensionMethod.Single;
                    }
                }
                return EnumerableExtensionMethod.SingleWithPredicate;
            }
            if (MatchExtensionMethod(method, nameof(Queryable.Single)))
            {
                return EnumerableExtensionMethod.Single;
            }
            if (MatchExtensionMethod(method, nameof(Queryable.SingleOrDefault), new Type[1]))
            {
                if (arguments != null)
                {
                    if (arguments.Count != 2 || arguments[1] == null)
                    {
                        arguments.RemoveAt(1);
                        return EnumerableExtensionMethod.SingleOrDefault;
                    }
                }
                return EnumerableExtensionMethod.SingleOrDefaultWithPredicate;
            }
            if (MatchExtensionMethod(method, nameof(Queryable.SingleOrDefault)))
            {
                return EnumerableExtensionMethod.SingleOrDefault;
            }
            // Where with a string second parameter is tested before the general Where, because a
            // name-only match would also accept it.
            if (MatchExtensionMethod(method, nameof(Queryable.Where), typeof(string)))
            {
                return EnumerableExtensionMethod.WhereCustom;
            }
            else if (MatchExtensionMethod(method, nameof(Queryable.Where)))
            {
                // For Queryable, the predicate parameter is Expression<Func<...>>, whose type name
                // begins "Expression", so the Func is unwrapped from it; Enumerable methods
                // already take the Func.
                var predicateParameter = method.GetParameters()[1].ParameterType;
                if (predicateParameter.Name.StartsWith("Expression"))
                {
                    predicateParameter = predicateParameter.GetGenericArguments()[0];
                }
                if (!predicateParameter.Name.StartsWith("Func"))
                {
                    throw new InvalidQueryException("Expected a Func<T,?,bool> but found a " + predicateParameter.FullName);
                }
                // Func<T,bool> has two generic arguments and maps to Where. The indexed
                // Func<T,int,bool> has three and maps to Where2.
                var genArgCount = predicateParameter.GetGenericArguments().Length;
                switch (genArgCount)
                {
                    case 2:
                        return EnumerableExtensionMethod.Where;
                    case 3:
                        return EnumerableExtensionMethod.Where2;
                    default:
                        throw new NotImplementedException("Finding where method with predicate other than Func<T,bool> is not implemented");
                }
            }
            else
            {
                // Unrecognised methods are reported as Unknown rather than raising an exception,
                // leaving the caller to decide.
                return EnumerableExtensionMethod.Unknown;
            }
        }
        #endregion
        /// <summary>
        /// Renders the call as its name followed by each argument's ToString, joined with ", ", for
        /// example Take(source, 5).
        /// </summary>
        internal static string MethodToString(MethodCallExpression methodCallExpression)
        {
            return $"{methodCallExpression.Method.Name}({methodCallExpression.Arguments.Select(a => a.ToString()).Aggregate((a, b) => a + ", " + b)})";
        }
    }
}
