using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using QuasaRo.Client.Configuration;
using QuasaRo.Client.Descriptors;
using QuasaRo.Client.Exceptions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Serialization;

namespace QuasaRo.Client.Query.Parser
{
    /// <summary>
    /// Translates LINQ queries over media items (and types derived from MediaItem) into a
    /// MediaItemQuery; the items are fetched through Client.Find, which maps them onto T.
    /// </summary>
    public class MediaItemExpressionParser<T> : CachedIvExpressionParser<T, MediaItemQuery, MediaItemFilter>
        where T : MediaItem
    {
        public MediaItemExpressionParser(QuasaRoClientOptions options, IObjectCache objectCache)
            : base(options, ClientCacheTypes.MediaItem, objectCache)
        {
            AddMapping(IvQueryMapping.Equals, x => x.Id, (xp, args) =>
            {
                Query.Filter.Id.Add(ExpressionTreeHelpers.GetValueFromEqualsExpression((BinaryExpression)xp, (MediaItem x) => x.Id));
                return null;
            });
            AddMapping(IvQueryMapping.Equals, x => x.VaultId, (xp, args) =>
            {
                Query.Filter.VaultId.Add(ExpressionTreeHelpers.GetValueFromEqualsExpression((BinaryExpression)xp, (MediaItem x) => x.VaultId));
                return null;
            });
            AddMapping(IvQueryMapping.Contains, x => x.Id, (xp, args) =>
            {
                AddAll(Query.Filter.Id, ExpressionTreeHelpers.GetValueFromExpression<IEnumerable<int>>(xp));
                return null;
            });
            AddMapping(IvQueryMapping.Contains, x => x.VaultId, (xp, args) =>
            {
                AddAll(Query.Filter.VaultId, ExpressionTreeHelpers.GetValueFromExpression<IEnumerable<int>>(xp));
                return null;
            });
            AddMapping(IvQueryMapping.ContainsAll, x => x.Categories, (xp, args) =>
            {
                Query.Filter.CategoryId = ExpressionTreeHelpers.GetValueFromExpression<IEnumerable<int>>(xp)?.ToList();
                return null;
            });

            AddMapping(IvQueryMapping.Include, x => x.Metadata, (xp, args) => IncludeMetadata(xp));
            AddMapping(IvQueryMapping.Include, x => x.Categories, (xp, args) => { Query.Populate.Categories = true; return null; });
            AddMapping(IvQueryMapping.Include, x => x.Agreements, (xp, args) => { Query.Populate.Agreements = true; return null; });
            AddMapping(IvQueryMapping.Include, x => x.CanBeDownloaded, (xp, args) => { Query.Populate.CanBeDownloaded = true; return null; });
            AddMapping(IvQueryMapping.Include, x => x.Access, (xp, args) => { Query.Populate.Access = true; return null; });
            AddMapping(IvQueryMapping.Include, x => x.DuplicateVersionId, (xp, args) => { Query.Populate.DuplicateVersionId = true; return null; });
            // MediaItem.PublishInformation is filled in by the PublishDetails flag.
            AddMapping(IvQueryMapping.Include, x => x.PublishInformation, (xp, args) => { Query.Populate.PublishDetails = true; return null; });

            AddMapping(IvQueryMapping.SearchFor, x => x.Id, (xp, args) =>
            {
                Query.Filter.SearchString = ExpressionTreeHelpers.GetValueFromExpression<string>(args[1]);
                return null;
            });
            AddMapping(IvQueryMapping.WhereCustom, x => x.Id, (xp, args) => ParseWhereCustom(ExpressionTreeHelpers.GetValueFromExpression<string>(args[1])));
            AddMapping(IvQueryMapping.OrderBy, x => x.Id, (xp, args) => ParseOrderBy(args, false));
            AddMapping(IvQueryMapping.OrderByDescending, x => x.Id, (xp, args) => ParseOrderBy(args, true));
            AddMapping(IvQueryMapping.IgnoreClientCache, x => x.Id, (xp, args) =>
            {
                Query.IgnoreClientCache = ExpressionTreeHelpers.GetValueFromExpression<bool>(args[1]);
                return null;
            });
            AddMapping(IvQueryMapping.UsedOn, x => x.Id, (xp, args) =>
            {
                Query.Populate.PublishInfo = new PublishInfo(Client.PublishIdentifier, ExpressionTreeHelpers.GetValueFromExpression<IUserPublishDetailsData>(args[1]));
                return null;
            });
            AddMapping(IvQueryMapping.InCollection, x => x.Id, (xp, args) =>
            {
                AddAll(Query.Filter.CollectionId, ExpressionTreeHelpers.GetValueFromExpression<IEnumerable<int>>(args[1]));
                return null;
            });
            AddMapping(IvQueryMapping.InAgreement, x => x.Id, (xp, args) =>
            {
                Query.Filter.AgreementId.Add(ExpressionTreeHelpers.GetValueFromExpression<int>(args[1]));
                return null;
            });
            AddMapping(IvQueryMapping.InConsentUserAgreement, x => x.Id, (xp, args) =>
            {
                Query.Filter.ConsentUserAgreements = ExpressionTreeHelpers.GetValueFromExpression<IEnumerable<IConsentUserAgreementKey>>(args[1])?.ToList() ?? new List<IConsentUserAgreementKey>();
                return null;
            });
            AddMapping(IvQueryMapping.WithConsentUserAgreement, x => x.Id, (xp, args) =>
            {
                Query.Filter.WithConsentUserAgreement = ExpressionTreeHelpers.GetValueFromExpression<bool>(args[1]);
                return null;
            });
            AddMapping(IvQueryMapping.InConsentUser, x => x.Id, (xp, args) =>
            {
                Query.Filter.ConsentUserId.Add(ExpressionTreeHelpers.GetValueFromExpression<int>(args[1]));
                return null;
            });
            AddMapping(IvQueryMapping.IsPublished, x => x.Id, (xp, args) =>
            {
                Query.Filter.IsPublished = ExpressionTreeHelpers.GetValueFromExpression<bool>(args[1]);
                return null;
            });
            AddMapping(IvQueryMapping.DisableHtml, x => x.Id, (xp, args) =>
            {
                Query.Populate.DisableHtml = ExpressionTreeHelpers.GetValueFromExpression<bool>(args[1]);
                return null;
            });
            AddMapping(IvQueryMapping.SetItems, x => x.Id, (xp, args) =>
            {
                Query.Filter.Items = ExpressionTreeHelpers.GetValueFromExpression<IList<MediaItemReference>>(args[1]);
                return null;
            });
        }

        protected internal override IQueryable GetNotCachedResultFromServer(Type type)
        {
            var client = (global::QuasaRo.Client.Client)Client;
            return client.Find(type, Query.CreateCommonQuery(), Query.Filter.Items).AsQueryable();
        }

        /// <summary>
        /// The key holds the result type, the publish identifier, the filter (with the referenced
        /// items and their effects) and the populate query; IgnoreClientCache is left out so a
        /// refreshed result replaces the cached one.
        /// </summary>
        protected override string ConstructCacheKey(Type type)
        {
            return "MIEP_" + type.FullName + "_" + Client.PublishIdentifier + "_" +
                   JsonConverter.Default.Serialize(Query.Filter) + "_" + JsonConverter.Default.Serialize(Query.Populate);
        }

        /// <summary>
        /// Include(x => x.Metadata) asks for all metadata; Include(x => x.Metadata.Where(m => ...))
        /// for the metadata matching the predicate, which must translate completely.
        /// </summary>
        private Expression IncludeMetadata(Expression include)
        {
            var parser = new MetadataExpressionParser();
            if (include is MethodCallExpression where)
            {
                var left = parser.Visit(where.Arguments[1]);
                if (left != null)
                {
                    throw new InvalidQueryException("Cannot parse complete metadata include " + include + ". Left with unsupported part " + left);
                }
            }
            Query.Populate.Metadata.Add(parser.Query);
            return null;
        }

        private Expression ParseWhereCustom(string where)
        {
            var separator = where?.IndexOf(':') ?? -1;
            if (separator < 0)
            {
                throw new InvalidQueryException("Custom where '" + where + "' is not in the form Field:value");
            }
            var field = where.Substring(0, separator);
            var value = where.Substring(separator + 1);
            if (field == nameof(MediaItemFilter.MediaItemState))
            {
                Query.Filter.MediaItemState = (MediaItemStates)Enum.Parse(typeof(MediaItemStates), value);
                return null;
            }
            throw new InvalidQueryException("Custom where on " + field + " is not supported");
        }

        /// <summary>
        /// Name, DateAdded and Id are sorted on the server; any other key is returned so the
        /// ordering runs locally.
        /// </summary>
        private Expression ParseOrderBy(IList<Expression> args, bool descending)
        {
            var keySelector = args[1] is UnaryExpression quote ? quote.Operand : args[1];
            var key = ExpressionTreeHelpers.RemoveConvert(((LambdaExpression)keySelector).Body);
            if (IsSpecificMemberExpression(key, x => x.Name))
            {
                Query.Filter.SortOrder = descending ? MediaItemSortOrders.NameDecending : MediaItemSortOrders.Name;
            }
            else if (IsSpecificMemberExpression(key, x => x.DateAdded))
            {
                Query.Filter.SortOrder = descending ? MediaItemSortOrders.DateAddedDecending : MediaItemSortOrders.DateAdded;
            }
            else if (IsSpecificMemberExpression(key, x => x.Id))
            {
                Query.Filter.SortOrder = descending ? MediaItemSortOrders.MediaItemIdDescending : MediaItemSortOrders.MediaItemId;
            }
            else
            {
                return args[1];
            }
            return null;
        }

        private static void AddAll(IList<int> target, IEnumerable<int> values)
        {
            if (values == null)
            {
                return;
            }
            foreach (var value in values)
            {
                target.Add(value);
            }
        }
    }
}
