/*
 * Translates a LINQ expression tree over TElement into a server query object (TQuery with its
 * TFilter) and leaves behind whatever must still run in memory. The visitor visits a call's
 * instance and arguments before handling the call, so operators nearer the source are handled
 * first. Calls and predicate parts that a registered mapping accepts are written into Query and
 * removed from the tree. Calls that no mapping accepts are rewritten as IEnumerable calls for
 * local execution. A set of private flags records what has already gone to the server and whether
 * local execution has begun, so later operators can be placed or rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using QuasaRo.Common.Data.Query;
using QuasaRo.Client.Exceptions;
using QuasaRo.Common.Lib.Reflection;

namespace QuasaRo.Client.Query.Parser
{
	public abstract class IvExpressionParser<TElement, TQuery, TFilter> : ExpressionVisitor, IIvExpressionParser<TQuery>, IIvExpressionParser
		where TQuery : IIVQuery<TFilter>, new()
		where TFilter : IIVFilter
	{
		/// <summary>
		/// Raised by the Where argument callback at argument 0 and cleared at the last argument;
		/// Contains and ContainsAll are only mapped while it is set.
		/// </summary>
		private bool _inWhere;
		/// <summary>
		/// Set when any part of the current Where predicate has been moved into the server query;
		/// reset at the start of each Where.
		/// </summary>
		private bool _replacedPartOfWhere;
		/// <summary>
		/// Set when the current Where holds an operator outside CompatibleExpressionTypes; together
		/// with _replacedPartOfWhere it makes a Where unsplittable.
		/// </summary>
		private bool _partOfWhereIncompatibleWithServerQuery;
		/// <summary>
		/// Set once Skip has gone to the server filter; a second Skip, or an
		/// OrderBy/OrderByDescending after Skip or Take, must run locally.
		/// </summary>
		private bool _performedServerSkip;
		private bool _performedServerTake;
		private bool _performedSearchFor;
		/// <summary>
		/// Once true it stays true. Every later Take, Skip, OrderBy and OrderByDescending is
		/// converted to an IEnumerable call.
		/// </summary>
		private bool _localExecutionStarted;
		/// <summary>
		/// Text of the call that first started local execution, used only in the error message of
		/// VerifyThatLocalExecutionHasNotBeenStarted.
		/// </summary>
		private string _localExecutionStarterMethod;

		/// <summary>
		/// Overwritten on each EnsureLocalExecutionIsStarted call, so it reflects the most recent
		/// reason for local execution.
		/// </summary>
		private ServerExecutionCompatibility _serverExecutionCompatibility;

		/// <summary>
		/// Mapping kind -&gt; member name -&gt; action. Filled by AddMapping and read through
		/// GetMappings; null until the first mapping is added.
		/// </summary>
		private Dictionary<IvQueryMapping, Dictionary<String, Func<Expression, IList<Expression>, Expression>>> _mappings;

		/// <summary>
		/// Operators that may stay in a Where next to parts moved to the server. Any other binary
		/// operator (OrElse, NotEqual, ...) marks the Where as incompatible.
		/// </summary>
		private static readonly ExpressionType[] CompatibleExpressionTypes = { ExpressionType.AndAlso, ExpressionType.GreaterThan, ExpressionType.GreaterThanOrEqual, ExpressionType.LessThan, ExpressionType.LessThanOrEqual, ExpressionType.Equal };

		public abstract IQueryable GetResultFromServer(Type type);

		protected Type ElementType
		{
			get { return typeof (TElement); }
		}

		public TQuery Query { get; private set; }
		public IClient Client { get; set; }

		protected IvExpressionParser()
		{
			// The new() constraint on TQuery makes this the same as new TQuery(); mapping actions
			// write into this instance.
			Query = Activator.CreateInstance<TQuery>();
		}

		/// <summary>
		/// The selector body must be a MemberExpression or the cast throws. Only the member name is
		/// used as key, so selectors on different members with the same name collide and throw as
		/// duplicates.
		/// </summary>
		protected void AddMapping<TKey>(IvQueryMapping mapping, Expression<Func<TElement, TKey>> selector, Func<Expression, IList<Expression>, Expression> action)
		{
			if (_mappings == null)
			{
				_mappings = new Dictionary<IvQueryMapping, Dictionary<String, Func<Expression, IList<Expression>, Expression>>>();
			}
			Dictionary<String, Func<Expression, IList<Expression>, Expression>> mappingDictionary;
			if (_mappings.ContainsKey(mapping))
			{
				mappingDictionary = _mappings[mapping];
			}
			else
			{
				mappingDictionary = new Dictionary<String, Func<Expression, IList<Expression>, Expression>>();
				_mappings.Add(mapping, mappingDictionary);
			}
			var memberExp = (MemberExpression)selector.Body;
			var memberName = memberExp.Member.Name;
			if (mappingDictionary.ContainsKey(memberName))
			{
				throw new ApplicationException("A " + mapping.ToString() + " mapping for " + memberName + " has already been added.");
			}
			mappingDictionary.Add(memberName, action);
		}

		protected override Expression VisitMethodCall(MethodCallExpression m)
		{
			// Handles a method call after first rewriting its object and arguments. Arguments that
			// map to the server filter come back as null or are dropped, so the returned
			// expression is the remaining local part.
			var genericMethod = m.Method;
			var instance = Visit(m.Object);
			var extensionMethod = ExpressionTreeHelpers.CalculateExtensionMethod(genericMethod, null);
			// The first callback tracks Where state per argument index. The second answers false
			// for Include arguments after the first, so the include lambda reaches the switch
			// still wrapped as arguments[1] expects.
			var arguments = VisitExpressionListWithCallback(m.Arguments, (i, count) =>
			{
				if (extensionMethod != EnumerableExtensionMethod.Where)
				{
					return;
				}
				if (_inWhere && i + 1 == count)
				{
					_inWhere = false;
				}
				if (i > 0)
				{
					//We handle only querying on the first argument, sub arguments are fairly static
					return;
				}
				_inWhere = true;
				_replacedPartOfWhere = false;
				_partOfWhereIncompatibleWithServerQuery = false;
			}, (i, count) =>
			{
				if (extensionMethod == EnumerableExtensionMethod.Include && i > 0)
				{
					return false;
				}
				return true;
			});
			var firstArgument = arguments.FirstOrDefault();
			switch (extensionMethod)
			{
				case EnumerableExtensionMethod.Include:
					// arguments[1] is the quoted include lambda, e.g. x => x.Items or x =>
					// x.Items.Where(...); the body is taken out of the Quote.
					var includeExpression = ((LambdaExpression)((UnaryExpression)arguments[1]).Operand).Body;
					var includeExpressionAfterSimpleResolve = includeExpression;
					var includeMethodcall = includeExpression as MethodCallExpression;
					if (includeMethodcall != null)
					{
						var includeSubArguments = includeMethodcall.Arguments.ToList();
						var method = ExpressionTreeHelpers.CalculateExtensionMethod(includeMethodcall.Method, includeSubArguments);
						if (method == EnumerableExtensionMethod.Where)
						{
							if (includeSubArguments.Count != 2)
							{
								throw new InvalidQueryException("Include " + includeExpression + ", method " + method.ToString() +
								                                " has not exactly two arguments (" + includeSubArguments.Count + ")");
							}
							// For x.Items.Where(p) only the source x.Items is matched against the
							// mapping keys. The action still receives the whole include
							// expression.
							includeExpressionAfterSimpleResolve = includeSubArguments[0];
						}
						else
						{
							throw new InvalidQueryException("Include " + includeExpression + " using method " + method.ToString() + " is not implemented");
						}
					}
					foreach (var map in GetMappings(IvQueryMapping.Include))
					{
						if (ExpressionTreeHelpers.IsSpecificMemberExpression(includeExpressionAfterSimpleResolve, ElementType, map.Key))
						{
							// The action returns what it could not consume. Null, or just the bare
							// mapped member, means the whole include was handled.
							var left = map.Value(includeExpression, null);
							if (left != null && !ExpressionTreeHelpers.IsSpecificMemberExpression(left, ElementType, map.Key))
							{
								throw new InvalidQueryException("Cannot parse complete include statement " + includeExpression + ". Left with unsupported part " + left);
							}
							// The Include call is removed from the tree; its effect now lives only
							// in Query.
							return firstArgument;
						}
					}
					throw new InvalidQueryException("Include " + includeExpression + " is not implemented.");
				case EnumerableExtensionMethod.Take:
					// The first Take goes to the server unless local execution has started in a
					// way VerifyThatLocalExecutionHasNotBeenStarted rejects, in which case it
					// throws.
					if (!_performedServerTake)
					{
						VerifyThatLocalExecutionHasNotBeenStarted(m);
					}
					//Cant take more than once on server side, do it on client side instead..
					if (_performedServerTake)
					{
						EnsureLocalExecutionIsStarted(m, ServerExecutionCompatibility.All);
					}
					if (_localExecutionStarted)
					{
						return ConvertToLocalExpression(extensionMethod, null, arguments);
					}
					_performedServerTake = true;
					// Reads the count argument and stores it in the filter; the Take call itself
					// is dropped by returning the source.
					ExpressionTreeHelpers.ReplaceMethodExpression<int>(arguments, count =>
					{
						Query.Filter.Take = count;
					});
					return firstArgument;
				case EnumerableExtensionMethod.Skip:
					if (!_performedServerSkip)
					{
						VerifyThatLocalExecutionHasNotBeenStarted(m);
					}
					//Cant skip more than once on server side, do it on client side instead..
					if (_performedServerSkip)
					{
						EnsureLocalExecutionIsStarted(m, ServerExecutionCompatibility.All);
					}
					if (_localExecutionStarted)
					{
						return ConvertToLocalExpression(extensionMethod, null, arguments);
					}
					_performedServerSkip = true;
					ExpressionTreeHelpers.ReplaceMethodExpression<int>(arguments, count =>
					{
						Query.Filter.Skip = count;
					});
					return firstArgument;
				case EnumerableExtensionMethod.SearchFor:
					// SearchFor may go into the query only once per parser, so a second call
					// throws here instead of silently replacing the first.
					if (_performedSearchFor)
					{
						throw new InvalidQueryException("Multiple SearchFor is not supported");
					}
					_performedSearchFor = true;
					return ParseMethodWithSingleMapping(m, arguments, IvQueryMapping.SearchFor);
				case EnumerableExtensionMethod.Resize:
					return ParseMethodWithSingleMapping(m, arguments, IvQueryMapping.Resize);
				case EnumerableExtensionMethod.Crop:
					return ParseMethodWithSingleMapping(m, arguments, IvQueryMapping.Crop);
				case EnumerableExtensionMethod.ApplyEffects:
					return ParseMethodWithSingleMapping(m, arguments, IvQueryMapping.ApplyEffects);
				case EnumerableExtensionMethod.UseFormat:
					return ParseMethodWithSingleMapping(m, arguments, IvQueryMapping.UseFormat);
				case EnumerableExtensionMethod.IgnoreClientCache:
					return ParseMethodWithSingleMapping(m, arguments, IvQueryMapping.IgnoreClientCache);
				case EnumerableExtensionMethod.UsedOn:
					return ParseMethodWithSingleMapping(m, arguments, IvQueryMapping.UsedOn);
				case EnumerableExtensionMethod.InCollection:
					return ParseMethodWithSingleMapping(m, arguments, IvQueryMapping.InCollection);
				case EnumerableExtensionMethod.InAgreement:
					return ParseMethodWithSingleMapping(m, arguments, IvQueryMapping.InAgreement);
				case EnumerableExtensionMethod.InConsentUserAgreement:
					return ParseMethodWithSingleMapping(m, arguments, IvQueryMapping.InConsentUserAgreement);
				case EnumerableExtensionMethod.WithConsentUserAgreement:
					return ParseMethodWithSingleMapping(m, arguments, IvQueryMapping.WithConsentUserAgreement);
				case EnumerableExtensionMethod.InConsentUser:
					return ParseMethodWithSingleMapping(m, arguments, IvQueryMapping.InConsentUser);
				case EnumerableExtensionMethod.IsPublished:
					return ParseMethodWithSingleMapping(m, arguments, IvQueryMapping.IsPublished);
				case EnumerableExtensionMethod.DisableHtml:
					return ParseMethodWithSingleMapping(m, arguments, IvQueryMapping.DisableHtml);
				case EnumerableExtensionMethod.SetItems:
					return ParseMethodWithSingleMapping(m, arguments, IvQueryMapping.SetItems);
				case EnumerableExtensionMethod.WhereCustom:
					return ParseMethodWithSingleMapping(m, arguments, IvQueryMapping.WhereCustom);
				case EnumerableExtensionMethod.OrderBy:
					// Sorting after a server Skip/Take cannot be sent to the server without
					// changing which rows are paged, so it is done locally.
					if (_performedServerSkip || _performedServerTake)
					{
						EnsureLocalExecutionIsStarted(m, ServerExecutionCompatibility.All);
					}
					if (_localExecutionStarted)
					{
						return ConvertToLocalExpression(extensionMethod, genericMethod.GetGenericArguments()[1], arguments);
					}
					// Without a mapping, ParseMethodWithSingleMapping passes the key selector to
					// this callback, which starts local execution and sorts in memory.
					return ParseMethodWithSingleMapping(m, arguments, IvQueryMapping.OrderBy, (m2, l, right) =>
					{
						EnsureLocalExecutionIsStarted(m, ServerExecutionCompatibility.None);
						return ConvertToLocalExpression(extensionMethod, genericMethod.GetGenericArguments()[1], arguments);
					});
				case EnumerableExtensionMethod.OrderByDescending:
					if (_performedServerSkip || _performedServerTake)
					{
						EnsureLocalExecutionIsStarted(m, ServerExecutionCompatibility.None);
					}
					if (_localExecutionStarted)
					{
						return ConvertToLocalExpression(extensionMethod, genericMethod.GetGenericArguments()[1], arguments);
					}
					return ParseMethodWithSingleMapping(m, arguments, IvQueryMapping.OrderByDescending, (m2, l, right) =>
					{
						EnsureLocalExecutionIsStarted(m, ServerExecutionCompatibility.None);
						return ConvertToLocalExpression(extensionMethod, genericMethod.GetGenericArguments()[1], arguments);
					});
				case EnumerableExtensionMethod.Where:
				case EnumerableExtensionMethod.Where2:
					// The predicate arrives either as a lambda or as a lambda wrapped in a Quote.
					var lambdaExpression = arguments[1] as LambdaExpression;
					if (lambdaExpression == null)
					{
						var unaryExpression = arguments[1] as UnaryExpression;
						if (unaryExpression != null)
						{
							lambdaExpression = unaryExpression.Operand as LambdaExpression;
						}
					}
					// A predicate like x.A == 1 || x.B == 2 with A mapped would lose meaning if
					// split. The Equal part was moved to the server while OrElse flags
					// incompatibility, so the query is rejected.
					if (_replacedPartOfWhere && _partOfWhereIncompatibleWithServerQuery)
					{
						throw new InvalidQueryException("Unable to parse whole where call. Call contains incompatible parts " + ExpressionTreeHelpers.MethodToString(m));
					}
					//If replacedPartOfWhere we will have an empty parameter
					if (lambdaExpression == null)
					{
						// Every part of the predicate was mapped, so the Where is dropped and the
						// source returned.
						return firstArgument;
					}

					// The element type comes from the first parameter's generic argument, e.g. T
					// from IQueryable<T>.
					var genericArgumentType = genericMethod.GetParameters()[0].ParameterType.GetGenericArguments()[0];
					var methodCallExpression = ConvertToLocalExpression(extensionMethod, genericArgumentType, arguments);
					// The remaining predicate runs in memory. WhereIsLocallyEvaluated lets a later
					// Take or Skip still pass verification when this Where moved nothing to the
					// server.
					EnsureLocalExecutionIsStarted(methodCallExpression, ServerExecutionCompatibility.WhereIsLocallyEvaluated);
					return methodCallExpression;
				default:
					if (_inWhere)
					{
						if (ExpressionTreeHelpers.MatchExtensionMethod(genericMethod, "Contains"))
						{
							// Accepts both shapes. x.Tags.Contains(v) has the member as source and
							// gives the action the value. ids.Contains(x.Id), or an instance
							// list.Contains(x.Id), has the member as the value and gives the
							// action the collection.
							foreach (var map in GetMappings(IvQueryMapping.Contains))
							{
								if (ExpressionTreeHelpers.IsSpecificMemberExpression(firstArgument, ElementType, map.Key))
								{
									map.Value(instance ?? arguments[1], arguments);
									_replacedPartOfWhere = true;
									// Returning null removes this predicate part; VisitBinaryInner
									// then keeps only the other side of an AndAlso.
									return null;
								}
								if (ExpressionTreeHelpers.IsSpecificMemberExpression(instance ?? arguments[1], ElementType, map.Key))
								{
									map.Value(firstArgument, arguments);
									_replacedPartOfWhere = true;
									return null;
								}
							}
						} else if (ExpressionTreeHelpers.MatchExtensionMethod(genericMethod, "ContainsAll"))
						{
							foreach (var map in GetMappings(IvQueryMapping.ContainsAll))
							{
								if (ExpressionTreeHelpers.IsSpecificMemberExpression(firstArgument, ElementType, map.Key))
								{
									map.Value(arguments[1], arguments);
									_replacedPartOfWhere = true;
									return null;
								}
							}
						}
					}
					// Nothing changed, so the original node is kept. Otherwise it is rebuilt
					// against IEnumerable.
					if (instance == m.Object && arguments == m.Arguments)
					{
						return m;
					}
					return ConvertToIEnumerableMethodCallExpression(instance, genericMethod, arguments);
			}
		}

		/// <summary>
		/// Rebuilds a Queryable-style call as its IEnumerable counterpart. It throws for methods
		/// CalculateExtensionMethod does not know and for generic methods with more than one type
		/// argument.
		/// </summary>
		private MethodCallExpression ConvertToIEnumerableMethodCallExpression(Expression instance, MethodInfo method, IEnumerable<Expression> arguments)
		{
			var argumentsList = arguments.ToList();
			var methodType = ExpressionTreeHelpers.CalculateExtensionMethod(method, argumentsList);
			if (methodType == EnumerableExtensionMethod.Unknown)
			{
				throw new NotImplementedException("Conversion to IEnumerableMethod " + method.Name + " is not implemented");
			}
			Type type = null;
			if (method.IsGenericMethod)
			{
				var generic = method.GetGenericArguments();
				if (generic.Length > 1)
				{
					throw new ApplicationException("Support for method with more than one generic argument is not supported");
				}
				type = generic[0];
			}
			method = ExpressionTreeHelpers.GetIEnumerableExtensionMethod(ElementType, type, methodType);
			if (instance == null)
			{
				return Expression.Call(method, argumentsList);
			}
			return Expression.Call(instance, method, argumentsList);
		}


		/// <summary>
		/// Builds an IEnumerable call on args[0]. args[1] is unwrapped from its Quote because
		/// Enumerable methods take delegates, not expression trees.
		/// </summary>
		private MethodCallExpression ConvertToLocalExpression(EnumerableExtensionMethod extensionMethod, Type genericArgumentType, IList<Expression> args)
		{
			var newMethod = ExpressionTreeHelpers.GetIEnumerableExtensionMethod(ElementType, genericArgumentType, extensionMethod);
			var expressions = args[1];

			var unaryExpression = expressions as UnaryExpression;
			if (unaryExpression != null)
			{
				expressions = unaryExpression.Operand;
			}

			return Expression.Call(newMethod, args[0], expressions);
		}

		/// <summary>
		/// Returns when local execution has not started, or when it started with compatibility All.
		/// With WhereIsLocallyEvaluated it returns only if the last Where moved nothing to the
		/// server. Every other case throws, naming the method that started local execution.
		/// </summary>
		private void VerifyThatLocalExecutionHasNotBeenStarted(MethodCallExpression methodCallExpression)
		{
			if (!_localExecutionStarted)
			{
				return;
			}
			switch (_serverExecutionCompatibility)
			{
				case ServerExecutionCompatibility.All:
					return;
				case ServerExecutionCompatibility.WhereIsLocallyEvaluated:
					//Allow where to be placed after take if the where is locally evaluated
					if (!_replacedPartOfWhere)
					{
						return;
					}
					break;
			}
			throw new InvalidQueryException("Local execution of query has already begun, please rephrase linq expression that the " + ExpressionTreeHelpers.MethodToString(methodCallExpression) + " method is executed before the " + _localExecutionStarterMethod + " method.");
		}

		/// <summary>
		/// The compatibility is always overwritten. The starter method name is recorded only the
		/// first time.
		/// </summary>
		private void EnsureLocalExecutionIsStarted(MethodCallExpression methodCallExpression, ServerExecutionCompatibility serverExecutionCompatibility)
		{
			_serverExecutionCompatibility = serverExecutionCompatibility;
			if (_localExecutionStarted)
			{
				return;
			}
			_localExecutionStarted = true;
			_localExecutionStarterMethod = ExpressionTreeHelpers.MethodToString(methodCallExpression);
		}

		/// <summary>
		/// At most one mapping of the kind may exist. With no mapping, q is the call's second
		/// argument. A null q means the action consumed the call, so only the source is returned.
		/// Otherwise q is passed to makeMethodCall to build a local call.
		/// </summary>
		private Expression ParseMethodWithSingleMapping(Expression ex, IList<Expression> arguments, IvQueryMapping ivQueryMapping, Func<Expression, IList<Expression>, Expression, MethodCallExpression> makeMethodCall = null)
		{
			var any = false;
			Expression q = null;
			foreach (var order in GetMappings(ivQueryMapping))
			{
				if (any)
				{
					throw new InvalidQueryException("Can only have one " + ivQueryMapping.ToString() + " mapping per parser");
				}
				any = true;
				q = order.Value(ex, arguments);
			}
			if (!any)
			{
				q = arguments[1];
			}
			if (q == null)
			{
				return arguments[0];
			}
			return makeMethodCall(ex, arguments, q);
		}

		/// <summary>
		/// Yields nothing when no mappings exist at all or none of this kind.
		/// </summary>
		protected IEnumerable<KeyValuePair<String, Func<Expression, IList<Expression>, Expression>>> GetMappings(IvQueryMapping mapping)
		{
			if (_mappings != null)
			{
				if (!_mappings.ContainsKey(mapping))
				{
					yield break;
				}
				var order = _mappings[mapping];
				foreach (var keyValuePair in order)
				{
					yield return keyValuePair;
				}
			}
		}

		protected override Expression VisitBinary(BinaryExpression be)
		{
			// AndAlso is only walked, so each side can be mapped or left on its own.
			if (be.NodeType == ExpressionType.AndAlso)
			{
				return VisitBinaryInner(be);
			}
			if (be.NodeType == ExpressionType.Equal)
			{
				foreach (var map in GetMappings(IvQueryMapping.Equals))
				{
					if (ExpressionTreeHelpers.IsMemberEqualsValueExpression(be, ElementType, map.Key))
					{
						// An Equal whose member side matches a mapping is moved into the query and
						// removed from the predicate.
						map.Value(be, null);
						_replacedPartOfWhere = true;
						return null;
					}
				}
			} else if (!CheckIfBinaryExpressionIsValid(be.NodeType))
			{
				_partOfWhereIncompatibleWithServerQuery = true;
			}
			return VisitBinaryInner(be);
		}

		protected override Expression VisitUnary(UnaryExpression u)
		{
			if (u.NodeType == ExpressionType.Not)
			{
				// !x.Flag is rewritten as x.Flag == false so that it can match the same Equals
				// mappings as explicit comparisons.
				var newNExpression = Expression.MakeBinary(ExpressionType.Equal, u.Operand, Expression.Constant(false));
				foreach (var map in GetMappings(IvQueryMapping.Equals))
				{
					if (ExpressionTreeHelpers.IsMemberEqualsValueExpression(newNExpression, ElementType, map.Key))
					{
						map.Value(newNExpression, null);
						_replacedPartOfWhere = true;
						return null;
					}
				}
			}
			return base.VisitUnary(u);
		}

		protected override Expression VisitMemberAccess(MemberExpression m)
		{
			// The entry at index 1 of Path tells whether a bare member sits directly under a
			// lambda or an AndAlso, as in x => x.IsActive or a && x.IsActive.
			if (Path.Count > 1)
			{
				var nextExpression = Path.ElementAt(1);
				if (nextExpression == ExpressionType.Lambda || nextExpression == ExpressionType.AndAlso)
				{
					if (m.Member.MemberType == MemberTypes.Property || m.Member.MemberType == MemberTypes.Field)
					{
						var type = ReflectionUtil.GetMemberInfoType(m.Member);
						if (ReflectionUtil.IsNullable(type))
						{
							type = ReflectionUtil.GetNullableValueType(type);
						}
						if (type == typeof(bool))
						{
							// The bare bool member is treated as x.Flag == true. The constant is
							// typed as m.Type so that bool? members form a valid comparison.
							var newBoolExpression = Expression.MakeBinary(ExpressionType.Equal, m, Expression.Constant(true, m.Type));
							foreach (var map in GetMappings(IvQueryMapping.Equals))
							{
								if (ExpressionTreeHelpers.IsMemberEqualsValueExpression(newBoolExpression, ElementType, map.Key))
								{
									map.Value(newBoolExpression, null);
									_replacedPartOfWhere = true;
									return null;
								}
							}
						}
					}
				}
			}
			return base.VisitMemberAccess(m);
		}

		protected virtual bool CheckIfBinaryExpressionIsValid(ExpressionType type)
		{
			return CompatibleExpressionTypes.Contains(type);
		}

		/// <summary>
		/// Null results mean a side was moved to the server. For A == 1 &amp;&amp; B &gt; 2 with A
		/// mapped, left is null and B &gt; 2 is returned. When both sides were mapped, null is
		/// returned.
		/// </summary>
		private Expression VisitBinaryInner(BinaryExpression be)
		{
			var left = Visit(be.Left);
			var right = Visit(be.Right);
			var conversion = Visit(be.Conversion);
			if (left == be.Left && right == be.Right && conversion == be.Conversion)
			{
				return be;
			}
			if (left != null && right != null)
			{
				if (be.NodeType == ExpressionType.Coalesce && be.Conversion != null)
				{
					// A coalesce with a conversion lambda has to be rebuilt with
					// Expression.Coalesce, because MakeBinary here would drop the conversion.
					return Expression.Coalesce(left, right, conversion as LambdaExpression);
				}
				return Expression.MakeBinary(be.NodeType, left, right, be.IsLiftedToNull, be.Method);
			}
			if (left == null && right == null)
				return null;
			return left ?? right;
		}

		/// <summary>
		/// For derived parsers: tests exp against the member picked by selector. The selector's
		/// body must be a MemberExpression, and its declaring type is used rather than ElementType.
		/// </summary>
		protected bool IsSpecificMemberExpression<TKey>(Expression exp, Expression<Func<TElement, TKey>> selector)
		{
			var propertySelector = (MemberExpression)selector.Body;
			var type = propertySelector.Member.DeclaringType;
			var name = propertySelector.Member.Name;
			return ExpressionTreeHelpers.IsSpecificMemberExpression(exp, type, name);
		}

		/// <summary>
		/// All lets later Take/Skip pass verification. None makes them throw.
		/// WhereIsLocallyEvaluated lets them pass only if the last Where moved nothing to the
		/// server.
		/// </summary>
		private enum ServerExecutionCompatibility
		{
			All,
			None,
			WhereIsLocallyEvaluated
		}
	}

}
