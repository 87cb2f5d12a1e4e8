/*
 * Translates LINQ expressions over metadata definitions into a MetadataDefinitionQuery. Each
 * member and query operation gets a handler that writes the matched value into the query's filter
 * or sets a populate flag, then returns null. The handlers act only through the shared Query
 * object, so they must have run before GetResultFromServer reads that query and sends it to the
 * metadata definition service.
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
    public class MetadataDefinitionExpressionParser : IvExpressionParser<MetadataDefinition, MetadataDefinitionQuery, MetadataDefinitionFilter>
    {
        public MetadataDefinitionExpressionParser()
        {
            // An Include on SourceMetadataDefinitions only flags the related definitions for
            // population; no value is read from the expression.
            this.AddMapping<List<MetadataDefinitionMapping>>(
                IvQueryMapping.Include,
                x => x.SourceMetadataDefinitions,
                (xp, args) => 
                { 
                    this.Query.Populate.SourceMetadataDefinitions = true; 
                    return null;
                });
            // A Contains over Id reads the whole id collection and stores it as an array. For
            // example, a collection holding 3 and 5 becomes the filter {3, 5}.
            this.AddMapping<int>(
                IvQueryMapping.Contains, 
                x => x.Id,
                (xp, args) => 
                {
                    this.Query.Filter.Id = ExpressionTreeHelpers.GetValueFromExpression<IEnumerable<int>>(xp).ToArray();
                    return null;
                });
            // An Equals on Id is stored as a one-element array in the same field that Contains
            // uses. Whichever of the two handlers runs last replaces the other's value.
            this.AddMapping<int>(
                IvQueryMapping.Equals,
                x => x.Id,
                (xp, args) =>
                {
                    this.Query.Filter.Id = new int[] { ExpressionTreeHelpers.GetValueFromEqualsExpression<int, MetadataDefinition, int>((BinaryExpression)xp, x => x.Id) };
                    return null;
                });
            // The value is extracted as a nullable enum to match the filter field's type; the same
            // pattern is used for MetadataDefinitionType below.
            this.AddMapping<MetadataTypes>(
                IvQueryMapping.Equals,
                x => x.MetadataType,
                (xp, args) =>
                {
                    this.Query.Filter.MetadataType = ExpressionTreeHelpers.GetValueFromEqualsExpression<MetadataTypes?, MetadataDefinition, MetadataTypes>((BinaryExpression)xp, x => x.MetadataType);
                    return null;
                });
            this.AddMapping<MetadataDefinitionTypes>(
                IvQueryMapping.Equals,
                x => x.MetadataDefinitionType,
                (xp, args) =>
                {
                    this.Query.Filter.MetadataDefinitionType = ExpressionTreeHelpers.GetValueFromEqualsExpression<MetadataDefinitionTypes?, MetadataDefinition, MetadataDefinitionTypes>((BinaryExpression)xp, x => x.MetadataDefinitionType);
                    return null;
                });
        }

        /// <summary>
        /// Creates a service channel from the client and calls Find with the accumulated query,
        /// then wraps the returned sequence as an IQueryable; the type argument is not used.
        /// </summary>
        public override System.Linq.IQueryable GetResultFromServer(Type type)
        {
            return this.Client.CreateChannel<Common.Services.IMetadataDefinitionService>().Find(this.Query).AsQueryable();
        }
    }
}
