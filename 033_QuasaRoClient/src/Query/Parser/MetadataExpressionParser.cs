/*
 * Maps equality comparisons on Metadata members to fields of a MetadataFilter. Each handler
 * extracts the compared value from the binary expression and assigns it to the matching filter
 * property, then returns null. Every mapping is an Equals, so each matching comparison sets one
 * field, and a second comparison on the same member overwrites the first. The string members
 * SymbolKey and Name are matched only by exact equality, because no other operation is mapped for
 * them. GetResultFromServer throws NotImplementedException.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

using QuasaRo.Client.Exceptions;

using QuasaRo.Common.Extensions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;

namespace QuasaRo.Client.Query.Parser
{
    public class MetadataExpressionParser : IvExpressionParser<Metadata, MetadataQuery, MetadataFilter>
    {
        public MetadataExpressionParser()
        {
            // The definition-type filter is cleared at construction, so it stays empty unless a
            // DefinitionType comparison sets it.
            this.Query.Filter.MetadataDefinitionType = null;

            this.AddMapping<string>(IvQueryMapping.Equals, m => m.SymbolKey, (xp, args) =>
                {
                    this.Query.Filter.SymbolKey = ExpressionTreeHelpers.GetValueFromEqualsExpression<string, Metadata, string>((BinaryExpression)xp, x => x.SymbolKey);
                    return null;
                });

            // DefinitionType on Metadata feeds the filter's MetadataDefinitionType, the field
            // cleared above. It is read as a nullable enum to fit that field.
            this.AddMapping<MetadataDefinitionTypes>(IvQueryMapping.Equals, m => m.DefinitionType, (xp, args) =>
            {
                this.Query.Filter.MetadataDefinitionType = ExpressionTreeHelpers.GetValueFromEqualsExpression<MetadataDefinitionTypes?, Metadata, MetadataDefinitionTypes>((BinaryExpression)xp, x => x.DefinitionType);
                return null;
            });

            this.AddMapping<string>(IvQueryMapping.Equals, m => m.Name, (xp, args) =>
            {
                this.Query.Filter.Name = ExpressionTreeHelpers.GetValueFromEqualsExpression<string, Metadata, string>((BinaryExpression)xp, x => x.Name);
                return null;
            });

            this.AddMapping<bool>(IvQueryMapping.Equals, m => m.IsAltText, (xp, args) =>
            {
                this.Query.Filter.IsAltText = ExpressionTreeHelpers.GetValueFromEqualsExpression<bool, Metadata, bool>((BinaryExpression)xp, x => x.IsAltText);
                return null;
            });

            this.AddMapping<bool>(IvQueryMapping.Equals, m => m.IsTitle, (xp, args) =>
            {
                this.Query.Filter.IsTitle = ExpressionTreeHelpers.GetValueFromEqualsExpression<bool, Metadata, bool>((BinaryExpression)xp, x => x.IsTitle);
                return null;
            });

            // IsNull is registered as bool but extracted as a nullable bool, matching the type of
            // the filter field it fills.
            this.AddMapping<bool>(IvQueryMapping.Equals, m => m.IsNull, (xp, args) =>
            {
                this.Query.Filter.IsNull = ExpressionTreeHelpers.GetValueFromEqualsExpression<bool?, Metadata, bool?>((BinaryExpression)xp, x => x.IsNull);
                return null;
            });

            this.AddMapping<bool>(IvQueryMapping.Equals, m => m.IsDefinedInVault, (xp, args) =>
                {
                    this.Query.Filter.IsDefinedInVault = ExpressionTreeHelpers.GetValueFromEqualsExpression<bool, Metadata, bool>((BinaryExpression)xp, x => x.IsDefinedInVault);
                    return null;
                });
            // MetadataDefinitionId takes the single compared id directly. The metadata definition
            // parser, by contrast, wraps its Id in an array.
            this.AddMapping<int>(IvQueryMapping.Equals, m => m.MetadataDefinitionId, (xp, args) =>
                {
                    this.Query.Filter.MetadataDefinitionId = ExpressionTreeHelpers.GetValueFromEqualsExpression<int, Metadata, int>((BinaryExpression)xp, x => x.MetadataDefinitionId);
                    return null;
                });
        }


        public override System.Linq.IQueryable GetResultFromServer(Type type)
        {
            throw new NotImplementedException();
        }
    }
}
