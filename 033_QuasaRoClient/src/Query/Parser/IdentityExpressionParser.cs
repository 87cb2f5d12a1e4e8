/*
 * Turns LINQ expressions over Identity into an IdentityQuery and runs it against the identity
 * service. The constructor maps equality tests on Name, Roles and Type, plus the search operation,
 * onto fields of Query.Filter. Each handler stores the extracted value and returns null.
 * GetResultFromServer sends the filled query through a channel from Client and wraps the returned
 * identities as IQueryable.
 */
using System.Linq;
using System.Linq.Expressions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;

namespace QuasaRo.Client.Query.Parser
{
    public class IdentityExpressionParser : IvExpressionParser<Identity, IdentityQuery, IdentityFilter>
    {
        public IdentityExpressionParser()
        {
            // Identity info fields
            AddMapping(IvQueryMapping.Equal, u => u.Name, (xp, args) => { Query.Filter.Name = ExpressionTreeHelpers.GetValueFromEqualsExpression((BinaryExpression)xp, x => x.Name); return null; });
            // An equality test on Roles sets the Roles filter from the compared value.
            AddMapping(IvQueryMapping.Equal, u => u.Roles, (xp, args) => { Query.Filter.Roles = ExpressionTreeHelpers.GetValueFromEqualsExpression((BinaryExpression)xp, x => x.Roles); return null; });
            // An equality test on Type fills IdentityTypes, not a field named Type.
            AddMapping(IvQueryMapping.Equal, u => u.Type, (xp, args) => { Query.Filter.IdentityTypes = ExpressionTreeHelpers.GetValueFromEqualsExpression((BinaryExpression)xp, x => x.Type); return null; });
            // The search string comes from the call's second argument, not from the mapped Type
            // member.
            AddMapping(IvQueryMapping.Search, u => u.Type, (xp, args) => { Query.Filter.SearchString = ExpressionTreeHelpers.GetValueFromExpression<string>(args[1]); return null; });
        }

        public override System.Linq.IQueryable GetResultFromServer(System.Type type)
        {
            IIdentityService serviceChannel = Client.CreateChannel<IIdentityService>();
            // Query must already hold the filter values set by the mapping handlers.
            var identities = serviceChannel.Find(Query);
            return identities.AsQueryable(); 
        }

    }
}
