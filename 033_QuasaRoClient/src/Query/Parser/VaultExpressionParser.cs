/*
 * Translates vault LINQ expressions into a VaultQuery. Equality on Id and CurrentUserRole sets
 * filter values, and Include calls set populate flags. GetResultFromServer then sends the
 * accumulated query to the vault service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using QuasaRo.Client.Exceptions;

using QuasaRo.Common.Extensions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;

namespace QuasaRo.Client.Query.Parser
{
    public class VaultExpressionParser : IvExpressionParser<Vault, VaultQuery, VaultFilter>
    {
        public VaultExpressionParser()
        {
            this.AddMapping<int>(IvQueryMapping.Equals, x => x.Id, (xp, args) =>
                {
                    // Id is extracted as a nullable int to match the filter field's type.
                    this.Query.Filter.Id = ExpressionTreeHelpers.GetValueFromEqualsExpression<int?, Vault, int>((BinaryExpression)xp, x => x.Id);
                    return null;
                });

            // Equality on CurrentUserRole is stored in UserMinAccess, a filter field with a
            // different name from the member.
            this.AddMapping<VaultRoles>(IvQueryMapping.Equals, x => x.CurrentUserRole, (xp, args) =>
            {
                this.Query.Filter.UserMinAccess = ExpressionTreeHelpers.GetValueFromEqualsExpression<VaultRoles, Vault, VaultRoles>((BinaryExpression)xp, x => x.CurrentUserRole);
                return null;
            });



            // The same member also has an Include mapping, which only flags the role for
            // population and reads no value.
            this.AddMapping<VaultRoles>(IvQueryMapping.Include, x => x.CurrentUserRole, (xp, args) =>
                {
                    this.Query.Populate.CurrentUserRole = true;
                    return null;
                });

            this.AddMapping<List<VaultAccess>>(IvQueryMapping.Include, x => x.AccessList, (xp, args) =>
                {
                    this.Query.Populate.AccessList = true;
                    return null;
                });

            this.AddMapping<List<VaultMetadataDefinition>>(IvQueryMapping.Include, x => x.MetadataDefinitions, (xp, args) =>
            {
                this.Query.Populate.MetadataDefinitions = true;
                return null;
            });
        }

        /// <summary>
        /// Creates a vault service channel from the client and calls Find with the query. The
        /// returned sequence is wrapped as an IQueryable, and the type argument is not used.
        /// </summary>
        public override System.Linq.IQueryable GetResultFromServer(Type type)
        {
            return this.Client.CreateChannel<Common.Services.IVaultService>().Find(this.Query).AsQueryable();
        }
    }
}
