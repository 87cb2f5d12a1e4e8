using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using QuasaRo.Client.Descriptors;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;

namespace QuasaRo.Client.Query
{
    /// <summary>
    /// Query operators of the service. Each one only adds a call of itself to the expression; the
    /// expression parser of the query type recognises it by name and turns it into the server query.
    /// </summary>
    public static class IVQueryableExtensions
    {
        public static IIVQueryable<T> Where<T>(this IIVQueryable<T> source, Expression<Func<T, bool>> predicate)
        {
            return (IIVQueryable<T>)Queryable.Where(source, predicate);
        }

        public static IIVQueryable<T> OrderBy<T, TKey>(this IIVQueryable<T> source, Expression<Func<T, TKey>> keySelector)
        {
            return (IIVQueryable<T>)Queryable.OrderBy(source, keySelector);
        }

        public static IIVQueryable<T> OrderByDescending<T, TKey>(this IIVQueryable<T> source, Expression<Func<T, TKey>> keySelector)
        {
            return (IIVQueryable<T>)Queryable.OrderByDescending(source, keySelector);
        }

        public static IIVQueryable<T> Skip<T>(this IIVQueryable<T> source, int count)
        {
            return (IIVQueryable<T>)Queryable.Skip(source, count);
        }

        public static IIVQueryable<T> Take<T>(this IIVQueryable<T> source, int count)
        {
            return (IIVQueryable<T>)Queryable.Take(source, count);
        }

        /// <summary>
        /// Asks the server to fill in a member, e.g. Include(x => x.Categories) or
        /// Include(x => x.Metadata.Where(m => m.MetadataDefinitionId == id)).
        /// </summary>
        public static IIVQueryable<T> Include<T, TKey>(this IQueryable<T> source, Expression<Func<T, TKey>> path)
        {
            return CreateQuery(source, MethodBase.GetCurrentMethod(), typeof(TKey), Expression.Quote(path));
        }

        /// <summary>
        /// Custom where in the form "Field:value", e.g. "MediaItemState:MediaReadyToUse".
        /// </summary>
        public static IIVQueryable<T> Where<T>(this IQueryable<T> source, string query)
        {
            return CreateQuery(source, MethodBase.GetCurrentMethod(), null, query);
        }

        public static IIVQueryable<T> SearchFor<T>(this IQueryable<T> source, string searchFor)
        {
            return CreateQuery(source, MethodBase.GetCurrentMethod(), null, searchFor);
        }

        /// <summary>
        /// A missing width or height leaves that side free.
        /// </summary>
        public static IIVQueryable<T> Resize<T>(this IQueryable<T> source, int? width, int? height = null, ResizeMode resizeMode = ResizeMode.ScaleToFit)
        {
            return CreateQuery(source, MethodBase.GetCurrentMethod(), null, width, height, resizeMode);
        }

        public static IIVQueryable<T> Crop<T>(this IQueryable<T> source, int x, int y, int width, int height)
        {
            return CreateQuery(source, MethodBase.GetCurrentMethod(), null, x, y, width, height);
        }

        public static IIVQueryable<T> ApplyEffects<T>(this IQueryable<T> source, IEnumerable<Effect> effects)
        {
            return CreateQuery(source, MethodBase.GetCurrentMethod(), null, effects);
        }

        public static IIVQueryable<T> UseFormat<T>(this IQueryable<T> source, MediaFormatBase format)
        {
            return CreateQuery(source, MethodBase.GetCurrentMethod(), null, format);
        }

        /// <summary>
        /// Fetches from the server even when the client cache holds the result.
        /// </summary>
        public static IIVQueryable<T> IgnoreClientCache<T>(this IQueryable<T> source, bool ignoreClientCache = true)
        {
            return CreateQuery(source, MethodBase.GetCurrentMethod(), null, ignoreClientCache);
        }

        /// <summary>
        /// Records where the media is used (published) when the query runs.
        /// </summary>
        public static IIVQueryable<T> UsedOn<T>(this IQueryable<T> source, IUserPublishDetailsData publishDetailsData)
        {
            return CreateQuery(source, MethodBase.GetCurrentMethod(), null, publishDetailsData);
        }

        public static IIVQueryable<T> InCollection<T>(this IQueryable<T> source, IEnumerable<int> collectionIds)
        {
            return CreateQuery(source, MethodBase.GetCurrentMethod(), null, collectionIds);
        }

        public static IIVQueryable<T> InAgreement<T>(this IQueryable<T> source, int agreementId)
        {
            return CreateQuery(source, MethodBase.GetCurrentMethod(), null, agreementId);
        }

        public static IIVQueryable<T> InConsentUserAgreement<T>(this IQueryable<T> source, IEnumerable<IConsentUserAgreementKey> consentUserAgreements)
        {
            return CreateQuery(source, MethodBase.GetCurrentMethod(), null, consentUserAgreements);
        }

        public static IIVQueryable<T> WithConsentUserAgreement<T>(this IQueryable<T> source, bool withConsentUserAgreement)
        {
            return CreateQuery(source, MethodBase.GetCurrentMethod(), null, withConsentUserAgreement);
        }

        public static IIVQueryable<T> InConsentUser<T>(this IQueryable<T> source, int consentUserId)
        {
            return CreateQuery(source, MethodBase.GetCurrentMethod(), null, consentUserId);
        }

        public static IIVQueryable<T> IsPublished<T>(this IQueryable<T> source, bool isPublished)
        {
            return CreateQuery(source, MethodBase.GetCurrentMethod(), null, isPublished);
        }

        public static IIVQueryable<T> DisableHtml<T>(this IQueryable<T> source, bool disableHtml = true)
        {
            return CreateQuery(source, MethodBase.GetCurrentMethod(), null, disableHtml);
        }

        /// <summary>
        /// Fetches the referenced items, each with its own effects, in the order of the list.
        /// </summary>
        public static IIVQueryable<T> SetItems<T>(this IQueryable<T> source, IList<MediaItemReference> items)
        {
            return CreateQuery(source, MethodBase.GetCurrentMethod(), null, items);
        }

        /// <summary>
        /// Where-clause operator: true when the categories hold every one of the ids.
        /// </summary>
        public static bool ContainsAll(this IEnumerable<Category> categories, IEnumerable<int> categoryIds)
        {
            return categoryIds.All(id => categories != null && categories.Any(c => c.Id == id));
        }

        /// <summary>
        /// Adds a call of the operator (closed over T and keyType when given) to the source's
        /// expression. Plain values become constants of the operator's parameter types.
        /// </summary>
        private static IIVQueryable<T> CreateQuery<T>(IQueryable<T> source, MethodBase currentMethod, Type keyType, params object[] values)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            var method = (MethodInfo)currentMethod;
            if (method.IsGenericMethodDefinition)
            {
                method = keyType == null ? method.MakeGenericMethod(typeof(T)) : method.MakeGenericMethod(typeof(T), keyType);
            }
            var parameters = method.GetParameters();
            var arguments = new List<Expression> { source.Expression };
            for (var i = 0; i < values.Length; i++)
            {
                arguments.Add(values[i] as Expression ?? Expression.Constant(values[i], parameters[i + 1].ParameterType));
            }
            return (IIVQueryable<T>)source.Provider.CreateQuery<T>(Expression.Call(null, method, arguments));
        }
    }
}
