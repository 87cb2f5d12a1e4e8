using System.Linq;
using System.Linq.Expressions;
using QuasaRo.Client.Query.Parser;

namespace QuasaRo.Client.Query
{
	/// <summary>
	/// Base class for query providers.
	/// </summary>
	/// <typeparam name="TExpressionParser">Type of expression parser.</typeparam>
	public abstract class ClientQueryProviderBase<TExpressionParser> : IClientQueryProvider
		where TExpressionParser : Parser.ExpressionVisitor, IIvExpressionParser
	{
		private readonly TExpressionParser _parser;

		/// <summary>
		/// Client
		/// </summary>
		public IClient Client { get; set; }

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="parser">The expression parser.</param>
		protected ClientQueryProviderBase(TExpressionParser parser)
		{
			_parser = parser;
		}

		/// <summary>
		/// Executes the expression.
		/// </summary>
		/// <param name="expression">The expression to execute.</param>
		/// <returns>An object containing information about the expression.</returns>
		public object Execute(Expression expression)
		{
			return ExecuteInner(expression);
		}

		/// <summary>
		/// Executes the expression.
		/// </summary>
		/// <typeparam name="TResult">The result type.</typeparam>
		/// <param name="expression">The expression to execute.</param>
		/// <returns>An object of type TResult containing information about the expression.</returns>
		public TResult Execute<TResult>(Expression expression)
		{
			return (TResult)ExecuteInner(expression);
		}

		/// <summary>
		/// Executes the inner expression.
		/// </summary>
		/// <param name="expression">The expression to execute.</param>
		/// <returns>An object containing information about the expression.</returns>
		protected object ExecuteInner(Expression expression)
		{
			// The client must be set on the shared parser before each visit; concurrent executions
			// on one provider would share that state.
			_parser.Client = Client;
			expression = _parser.Visit(expression);

			// For a generic result such as IQueryable<T> the first type argument is the element
			// type; a scalar result keeps its own type.
			var elementType = expression.Type;
			if (expression.Type.IsGenericType)
			{
				elementType = expression.Type.GetGenericArguments()[0];
			}
			
			// All data is fetched from the server first, and the rest of the query then runs in
			// memory over that result.
			var data = _parser.GetResultFromServer(elementType);
			var visitor = new ConstantReplacerVisitor(elementType);
			// The query root constant is replaced with the fetched data so the remaining operators
			// apply to it.
			var newTree = visitor.ReplaceConstant(expression, data);
			// Queryable results stay deferred; scalar results such as Count or First are evaluated
			// now.
			if (typeof(IQueryable).IsAssignableFrom(newTree.Type))
			{
				return data.Provider.CreateQuery(newTree);
			}

			return data.Provider.Execute(newTree);
		}

		/// <summary>
		/// Determines whether the expression is a query over the data source.
		/// </summary>
		/// <param name="expression">The expression.</param>
		/// <returns>True if the expression is a query over the data source.</returns>
		protected static bool IsQueryOverDataSource(Expression expression)
		{
			// Any method call counts as a query over the source; constants and other expressions
			// do not.
			return expression is MethodCallExpression;
		}

		/// <summary>
		/// Constructs an <see cref="IQueryable"/> object that can
		/// evaluate the query represented by a specified expression tree.
		/// </summary>
		/// <param name="expression">An expression tree.</param>
		/// <returns>
		/// An <see cref="IQueryable"/> that can evaluate the query represented 
		/// by the specified expression tree.
		/// </returns>
		public abstract IQueryable CreateQuery(Expression expression);

		/// <summary>
		/// Constructs an <see cref="IQueryable{T}"/> object that can
		/// evaluate the query represented by a specified expression tree.
		/// </summary>
		/// <typeparam name="TElement">The type of the elements contained in
		/// expression.</typeparam>
		/// <param name="expression">An expression tree.</param>
		/// <returns>
		/// An <see cref="IQueryable{T}"/> that can evaluate the query represented 
		/// by the specified expression tree.
		/// </returns>
		public abstract IQueryable<TElement> CreateQuery<TElement>(Expression expression);
	}
}
