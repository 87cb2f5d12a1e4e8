using System;
using System.Linq;
using System.Linq.Expressions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;

namespace QuasaRo.Client.Query.Parser
{
    /// <summary>
    /// Turns LINQ expressions over global role identities into a GlobalRoleIdentityQuery.
    /// </summary>
    public class GlobalRoleIdentityExpressionParser : IvExpressionParser<GlobalRoleIdentity, GlobalRoleIdentityQuery, GlobalRoleIdentityFilter>
    {
        public GlobalRoleIdentityExpressionParser()
        {
            AddMapping<string>(IvQueryMapping.Equals, x => x.ClaimType, (xp, args) =>
            {
                Query.Filter.ClaimType = ExpressionTreeHelpers.GetValueFromEqualsExpression<string, GlobalRoleIdentity, string>((BinaryExpression)xp, x => x.ClaimType);
                return null;
            });
            AddMapping<string>(IvQueryMapping.Equals, x => x.ClaimValue, (xp, args) =>
            {
                Query.Filter.ClaimValue = ExpressionTreeHelpers.GetValueFromEqualsExpression<string, GlobalRoleIdentity, string>((BinaryExpression)xp, x => x.ClaimValue);
                return null;
            });
            // The server returns the identities sharing any role bit with the filter.
            AddMapping<GlobalRoles>(IvQueryMapping.Equals, x => x.Roles, (xp, args) =>
            {
                Query.Filter.Roles = ExpressionTreeHelpers.GetValueFromEqualsExpression<GlobalRoles?, GlobalRoleIdentity, GlobalRoles>((BinaryExpression)xp, x => x.Roles);
                return null;
            });
        }

        public override IQueryable GetResultFromServer(Type type)
        {
            return Client.CreateChannel<IGlobalRoleIdentityService>().Find(Query).AsQueryable();
        }
    }
}
