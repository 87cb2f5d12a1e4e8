/*
 * Turns LINQ predicates over Category into a CategoryQuery and sends it to the category service.
 * Each mapping registered in the constructor writes into the shared Query as the expression is
 * parsed. GetResultFromServer then sends whatever Query has gathered, so parsing must finish
 * before the server call.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;

namespace QuasaRo.Client.Query.Parser
{
    public class CategoryExpressionParser : IvExpressionParser<Category, CategoryQuery, CategoryFilter>
    {
        public CategoryExpressionParser()
        {
            this.AddMapping<int>(IvQueryMapping.Equals, x => x.Id, (xp, args) =>
            {
                // The compared value is pulled out of the equality expression and stored as the Id
                // filter.
                this.Query.Filter.Id = ExpressionTreeHelpers.GetValueFromEqualsExpression((BinaryExpression)xp, (Category x) => x.Id);
                return null;
            });

            this.AddMapping<int>(IvQueryMapping.Equals, x => x.ParentId, (xp, args) =>
            {
                this.Query.Filter.ParentId = ExpressionTreeHelpers.GetValueFromEqualsExpression((BinaryExpression)xp, (Category x) => x.ParentId);
                return null;
            });

            // Including IsUsed only asks the server to populate that field and sets no filter.
            this.AddMapping<bool?>(IvQueryMapping.Include, (x => x.IsUsed), (xp, args) =>
            {
                this.Query.Populate.IsUsed = true;
                return null;
            });
        }

        public override IQueryable GetResultFromServer(Type type)
        {
            return this.Client.CreateChannel<ICategoryService>().Find(this.Query).AsQueryable();
        }
    }
}
