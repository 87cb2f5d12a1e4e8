/*
 * Turns a parsed OData query into Entity Framework query operators on an IQueryable. ApplyParser
 * is the only entry point: it applies the filter, select/expand, order, skip and top in that
 * order. It builds each step through reflection and expression trees over the element type T.
 * Property names from the URI are resolved case-insensitively through a per-type cache of public
 * instance properties. An optional ODataParserContext lets callers replace the default handling of
 * equality tests and adjust the query after each Include.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using QuasaRo.Common.Lib;
using Microsoft.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace QuasaRo.Core.DataAccess.Repositories
{
	internal static class ODataEntityFrameWorkUtil
	{
		/// <summary>
		/// Maps each element type to its public instance properties keyed case-insensitively; it is
		/// filled lazily by GetDbPropertyDictionary and shared across threads.
		/// </summary>
		private static readonly ConcurrentDictionary<Type, Dictionary<string, PropertyInfo>> TypePropertyDictionary =
			new ConcurrentDictionary<Type, Dictionary<string, PropertyInfo>>();

		/// <summary>
		/// Each clause is applied only when the URI has it. The order sets the result: filter
		/// before paging, and order before skip and top, so with
		/// $orderby=Name&amp;$skip=20&amp;$top=10 the query returns rows 21 to 30 of the sorted,
		/// filtered set.
		/// </summary>
		public static IQueryable<T> ApplyParser<T>(IQueryable<T> queryable, ODataUriParser parser, ODataParserContext<T> context = null)
		{
			FilterClause filterOption = parser.ParseFilter();
			if (filterOption != null)
			{
				queryable = ApplyFilter(queryable, filterOption, context);
			}

			SelectExpandClause selectAndExpandOption = parser.ParseSelectAndExpand();
			if (selectAndExpandOption != null)
			{
				queryable = ApplySelectAndExpand(queryable, selectAndExpandOption, context);
			}

			OrderByClause orderByOption = parser.ParseOrderBy();
			if (orderByOption != null)
			{
				queryable = ApplyOrderBy(queryable, orderByOption);
			}

			long? skipOption = parser.ParseSkip();
			if (skipOption.HasValue)
			{
				// Skip comes before Take so that the top count is taken from the rows left after
				// skipping.
				queryable = queryable.Skip((int) skipOption.Value);
			}

			long? topOption = parser.ParseTop();
			if (topOption.HasValue)
			{
				queryable = queryable.Take((int) topOption.Value);
			}

			return queryable;
		}

		private static IQueryable<T> ApplySelectAndExpand<T>(IQueryable<T> queryable, SelectExpandClause selectAndExpand,
			ODataParserContext<T> oDataParserContext)
		{
			// Only path items are handled, and only the first segment of each path is used: a path
			// like Orders/Lines includes just Orders.
			foreach (SelectItem selectedItem in selectAndExpand.SelectedItems)
			{
				PathSelectItem pathSelectItem = selectedItem as PathSelectItem;
				if (pathSelectItem != null)
				{
					PropertyInfo dbProperty = GetDbProperty<T>(pathSelectItem.SelectedPath.FirstSegment.Identifier);
					// Picks the Include overload that takes a string path, so the navigation
					// property is included by its CLR name as resolved from the cache.
					MethodInfo mi = typeof(QueryableExtensions).GetMethods()
						.Single(m =>
							m.Name == "Include" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2 &&
							m.GetParameters()[1].ParameterType == typeof(string));
					queryable = (IQueryable<T>) mi.MakeGenericMethod(typeof(T)).Invoke(null, new object[] {queryable, dbProperty.Name});
					// The context hook may return a replacement query; null keeps the Include
					// result.
					var selectAndExpandedEvaluated = oDataParserContext?.SelectAndExpandEvaluated(queryable, dbProperty);
					if (selectAndExpandedEvaluated != null)
					{
						queryable = selectAndExpandedEvaluated;
					}
				}
			}

			return queryable;
		}

		/// <summary>
		/// Only the clause's first key is used, and that key must be a plain property access; any
		/// other expression throws NotSupportedException.
		/// </summary>
		private static IQueryable<T> ApplyOrderBy<T>(IQueryable<T> queryable, OrderByClause orderBy)
		{
			if (orderBy.Expression == null)
			{
				throw new NotSupportedException("Only supports order by expressions");
			}

			var property = orderBy.Expression as SingleValuePropertyAccessNode;
			if (property == null)
			{
				throw new NotSupportedException($"Only supports order by for SingleValuePropertyAccessNode. Found {orderBy.Expression.GetType().FullName}");
			}

			PropertyInfo dbProperty = GetDbProperty<T>(property.Property.Name);
			ParameterExpression parameterExpression = Expression.Parameter(typeof(T));
			MemberExpression member = Expression.Property(parameterExpression, dbProperty.Name);
			var orderByMethodName = orderBy.Direction == OrderByDirection.Ascending ? "OrderBy" : "OrderByDescending";
			// Of the two-parameter overloads, keeps the one whose second argument is
			// Expression<Func<T, TKey>>, since that Func has two type arguments; the overload that
			// also takes a comparer has three parameters and is skipped.
			var orderByMethod = typeof(Queryable)
				.GetMethods()
				.Single(m => m.Name == orderByMethodName
				             && m.GetParameters().Length == 2
				             && m.GetParameters()[1].ParameterType.GenericTypeArguments[0].GenericTypeArguments.Length == 2
				);

			if (orderByMethod == null)
			{
				throw new NotSupportedException($"Cannot find orderBy method {orderByMethodName}");
			}

			var lambdaExpression = Expression.Lambda(member, parameterExpression);

			// The key type is the CLR property type, so an int? property sorts with TKey = int?.
			queryable = (IQueryable<T>) orderByMethod.MakeGenericMethod(typeof(T), dbProperty.PropertyType).Invoke(null, new object[] {queryable, lambdaExpression});

			return queryable;
		}

		private static IQueryable<T> ApplyFilter<T>(IQueryable<T> queryable, FilterClause filter, ODataParserContext<T> context)
		{
			// Both two-parameter Where overloads take a lambda; checking for two Func type
			// arguments keeps Func<T, bool> and drops the indexed Func<T, int, bool> form.
			var whereMethod = typeof(Queryable)
				.GetMethods()
				.Single(m => m.Name == "Where"
				             && m.GetParameters().Length == 2
				             && m.GetParameters()[1].ParameterType.GenericTypeArguments[0].GenericTypeArguments.Length == 2);

			ParameterExpression tParameterExpression = Expression.Parameter(typeof(T));
			// The whole filter tree becomes one lambda body over a single parameter, which every
			// nested node shares.
			LambdaExpression whereConditionLambda = Expression.Lambda(GenerateExpression(tParameterExpression, filter.Expression, context),
				tParameterExpression);
			queryable = (IQueryable<T>) whereMethod.MakeGenericMethod(typeof(T)).Invoke(null, new object[] {queryable, whereConditionLambda});

			return queryable;
		}

		/// <summary>
		/// Dispatches on the node kind; binary operators recurse back here for their operands, so
		/// nested and/or trees are walked depth first.
		/// </summary>
		private static Expression GenerateExpression<T>(ParameterExpression parameterExpression, SingleValueNode singleValueNode,
			ODataParserContext<T> context)
		{
			if (singleValueNode is BinaryOperatorNode binaryNode)
			{
				return GenerateExpression(parameterExpression, binaryNode, context);
			}

			if (singleValueNode is SingleValueFunctionCallNode callNode)
			{
				return GenerateExpression(parameterExpression, callNode, context);
			}

			throw new NotImplementedException($"Filter expression of type {singleValueNode.GetType().FullName} is not implemented");
		}

		private static Expression GenerateExpression<T>(ParameterExpression parameterExpression,
			SingleValueFunctionCallNode singeValueFunctionCallNode, ODataParserContext<T> context)
		{
			// Builds property.Contains(constant) with string.Contains, so the property must be a
			// string; for contains(Name,'ab') the constant 'ab' is first converted to the property
			// type.
			if (singeValueFunctionCallNode.Name == "contains")
			{
				var parameters = singeValueFunctionCallNode.Parameters.ToList();
				if (parameters.Count != 2)
				{
					throw new NotSupportedException($"Expected 2 parameters but got {parameters.Count}");
				}

				if (!(parameters[0] is SingleValuePropertyAccessNode property))
				{
					throw new NotSupportedException($"Expected first parameter as a SingleValuePropertyAccessNode but got a {parameters[0].GetType().FullName}");
				}

				if (!(parameters[1] is ConstantNode constant))
				{
					throw new NotSupportedException($"Expected parameter 2 as a constant but got {parameters[1].GetType().FullName}");
				}

				var dbProperty = GetDbProperty<T>(property.Property.Name);
				var propertyExpression = Expression.Property(parameterExpression, dbProperty.Name);
				var constantExpression = Expression.Constant(ConvertValue(constant.Value, dbProperty.PropertyType));
				var methodInfo = typeof(string).GetMethod("Contains", new[] {typeof(string)});
				if (methodInfo == null)
				{
					throw new NotSupportedException($"Contains is not present on string");
				}

				return Expression.Call(propertyExpression, methodInfo, constantExpression);
			}

			throw new NotImplementedException($"SingleValueFunctionCallNode named {singeValueFunctionCallNode.Name} is not implemented");
		}

		private static Expression GenerateExpression<T>(ParameterExpression parameterExpression, BinaryOperatorNode binaryNode,
			ODataParserContext<T> context)
		{
			switch (binaryNode.OperatorKind)
			{
				case BinaryOperatorKind.Equal:
					// The property and the constant may be on either side, so both Name eq 'x' and
					// 'x' eq Name are accepted.
					var property = binaryNode.Left as SingleValuePropertyAccessNode ?? binaryNode.Right as SingleValuePropertyAccessNode;
					var constant = binaryNode.Left as ConstantNode ?? binaryNode.Right as ConstantNode;
					if (property == null || constant == null)
					{
						throw new NotImplementedException(
							$"Equals operators of type {binaryNode.Left.GetType().FullName} {binaryNode.OperatorKind} {binaryNode.Right.GetType().FullName} is not implemented");
					}

					// A non-null expression from the context takes the place of the default
					// comparison entirely.
					var expressionFromContext = context?.GenerateEqualsExpression(parameterExpression, property, constant);
					if (expressionFromContext != null)
					{
						return expressionFromContext;
					}

					var dbProperty = GetDbProperty<T>(property.Property.Name);

					var left = Expression.Property(parameterExpression, dbProperty.Name);
					// The constant is typed as the property type so both sides of Equal match: for
					// an int? Age, Age eq 5 turns 5 into an int and types the constant as int?.
					var right = Expression.Constant(ConvertValue(constant.Value, dbProperty.PropertyType), dbProperty.PropertyType);
					return Expression.Equal(left, right);
				case BinaryOperatorKind.Or:
					var orLeftExpression = GenerateExpression(parameterExpression, binaryNode.Left, context);
					var orRightExpression = GenerateExpression(parameterExpression, binaryNode.Right, context);
					// Expression.Or and Expression.And build the bitwise forms rather than OrElse
					// and AndAlso; both operands are always generated, and either may throw.
					return Expression.Or(orLeftExpression, orRightExpression);
				case BinaryOperatorKind.And:
					var andLeftExpression = GenerateExpression(parameterExpression, binaryNode.Left, context);
					var andRightExpression = GenerateExpression(parameterExpression, binaryNode.Right, context);
					return Expression.And(andLeftExpression, andRightExpression);
				default:
					throw new NotImplementedException(
						$"Binary operators of type {binaryNode.Left.GetType().FullName} {binaryNode.OperatorKind} {binaryNode.Right.GetType().FullName} is not implemented");
			}
		}

		/// <summary>
		/// Turns a parsed OData literal into a value that Convert.ChangeType can place in the CLR
		/// property type.
		/// </summary>
		private static object ConvertValue(object value, Type propertyType)
		{
			if (value is ODataEnumValue enumValue)
			{
				// An enum property supplies its own enum type; otherwise the enum type is looked
				// up by the OData type name, and the lookup returns null when no such type can be
				// loaded.
				var type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
				if (!type.IsEnum)
				{
					type = Type.GetType(enumValue.TypeName);
				}

				if (type == null)
				{
					throw new ArgumentException($"Property type {propertyType.FullName} is not an enum or enum type {enumValue.TypeName} was not found");
				}

				value = EnumUtil.ParseValidEnum(type, enumValue.Value);
			}

			// Nullable<> targets convert to their underlying type. Convert.ChangeType fails for an
			// enum target with an integer value, so such properties throw here.
			var underlyingType = Nullable.GetUnderlyingType(propertyType);
			if (underlyingType != null)
			{
				// A null literal stays null for a nullable property instead of being passed to
				// ChangeType.
				return value == null ? null : Convert.ChangeType(value, underlyingType);
			}

			return Convert.ChangeType(value, propertyType);
		}

		/// <summary>
		/// When two threads build the same entry at once, TryAdd keeps the first dictionary and the
		/// other thread returns its own copy, which holds the same properties.
		/// </summary>
		private static Dictionary<string, PropertyInfo> GetDbPropertyDictionary<T>()
		{
			if (TypePropertyDictionary.ContainsKey(typeof(T)))
			{
				return TypePropertyDictionary[typeof(T)];
			}

			var toAdd = new Dictionary<string, PropertyInfo>(StringComparer.InvariantCultureIgnoreCase);
			foreach (var property in typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public))
			{
				// Add throws when two public properties share a name that differs only in case, or
				// repeat a name through hiding, because the keys ignore case.
				toAdd.Add(property.Name, property);
			}

			TypePropertyDictionary.TryAdd(typeof(T), toAdd);
			return toAdd;
		}

		/// <summary>
		/// Throws ArgumentException for unknown names, so a misspelled URI property fails before
		/// any query runs.
		/// </summary>
		private static PropertyInfo GetDbProperty<T>(string name)
		{
			var propertyDictionary = GetDbPropertyDictionary<T>();
			if(!propertyDictionary.ContainsKey(name))
			{
				throw new ArgumentException($"No property named '{name}' is found on the class '{typeof(T).Name}'", nameof(name));
			}

			return propertyDictionary[name];
		}
	}

	/// <summary>
	/// Optional hooks consulted by ODataEntityFrameWorkUtil; an unset hook returns null, and null
	/// tells the caller to use its default behaviour.
	/// </summary>
	internal class ODataParserContext<T>
	{
		public Func<IQueryable<T>, PropertyInfo, IQueryable<T>> OnSelectAndExpandEvaluated { get; set; }

		public Func<ParameterExpression, SingleValuePropertyAccessNode, ConstantNode, Expression> OnGenerateEqualsExpression { get; set; }

		public IQueryable<T> SelectAndExpandEvaluated(IQueryable<T> queryable, PropertyInfo dbProperty)
		{
			return OnSelectAndExpandEvaluated?.Invoke(queryable, dbProperty);
		}

		public Expression GenerateEqualsExpression(ParameterExpression parameterExpression, SingleValuePropertyAccessNode property, ConstantNode constant)
		{
			return OnGenerateEqualsExpression?.Invoke(parameterExpression, property, constant);
		}
	}
}
