/*
 * Builds search-index records for media items. A main SQL query loads items either by an explicit
 * id list or as one page ordered by id. Several keyed side queries then fill in categories,
 * agreements, consent agreements, collections, publishing sources, metadata and, if formats are
 * requested, conversions. Last, derived fields are computed: aspect ratio, suggestion text and
 * lower-cased values. The side queries share one context and write into the shared assets
 * dictionary through callbacks. They use the min and max ids of the main page, or the same id
 * list, so they must run after the main query.
 */
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Search;
using QuasaRo.Core.Util;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace QuasaRo.Core.DataAccess.Repositories
{
    partial class MediaItemRepository : IvRepositoryBase, IMediaItemRepository
    {
        /// <summary>
        /// A null AssetId means paged export using Skip and Take, while a non-null AssetId means
        /// export exactly those ids. The sync flag picks blocking or awaited EF queries for every
        /// database call in this method and its helpers.
        /// </summary>
        async private Task<IList<IIndexableAsset>> ExportMediaItemIndexCoreAsync(bool sync, ExportIndexableAssetsRequest exportIndexableAssetsRequest)
        {
            string inStatement = null;
            if (exportIndexableAssetsRequest.AssetId != null)
            {
                // An empty id list returns an empty result without opening a context, because
                // "IN()" would not be valid SQL.
                if (exportIndexableAssetsRequest.AssetId.Count == 0)
                {
                    return new List<IIndexableAsset>();
                }

                // Builds one placeholder per id, named by position. For three ids the names are
                // @i0, @i1 and @i2, joined by Csv into the IN list; the matching values are bound
                // further down.
                inStatement = "IN(" + exportIndexableAssetsRequest.AssetId.Select((t, index) => "@i" + index).Csv() + ")";
            }

            Dictionary<int, IndexableAsset> assets;

            using (var context = CreateContext())
            {
                // The value is in seconds and applies to the main query and to every side query
                // run on this context.
                context.Database.CommandTimeout = 300;
                context.Database.Log = m => Log.Verbose(m);

                List<object> parameters = new List<object>
                {
                    new SqlParameter("@originalFormatId", exportIndexableAssetsRequest.OriginalFormatId)
                };

                // Stays empty when ids are given, so every requested id is returned with no
                // paging.
                string orderAndPaging = "";

                string assetWhere = @"mi.Deleted=0";
                if (inStatement != null)
                {
                    assetWhere += " AND mi.MediaItemId " + inStatement;
                    parameters.AddRange(exportIndexableAssetsRequest.AssetId.Select((val, index) => new SqlParameter(String.Format("@i{0}", index), val)));
                }
                else
                {
                    // SQL Server needs ORDER BY for OFFSET/FETCH. Ordering by MediaItemId makes
                    // each page a contiguous id range, which the minId/maxId filter below relies
                    // on. For example, Skip 200 and Take 100 return the 201st to 300th items in id
                    // order.
                    orderAndPaging = @"ORDER BY mi.MediaItemId
OFFSET @offset ROWS
FETCH NEXT @limit ROWS ONLY;
";

                    parameters.Add(new SqlParameter("@offset", exportIndexableAssetsRequest.Skip));
                    parameters.Add(new SqlParameter("@limit", exportIndexableAssetsRequest.Take));
                }

                // The INNER JOIN on MediaContentReferences with @originalFormatId drops items
                // whose current version has no reference in that format, and the Vaults join drops
                // items without a matching vault.
                string sql = @"
SELECT mi.MediaItemId as Id, mi.CurrentVersionId as VersionId, mv.Name, mv.State as MediaItemState, mi.State as AssetState,
    mv.Created as Modified, mv.CreatedBy as ModifiedBy,
    mcr.ContentType, mcr.MediaStorageTypeId, mi.VaultId,v.Name as VaultName,
    mv.ContentHashId
    FROM MediaItems mi
    INNER JOIN MediaVersions mv ON mi.CurrentVersionId = mv.Id
    INNER JOIN Vaults v ON mi.VaultId = v.VaultId
    INNER JOIN MediaContentReferences mcr ON mv.Id=mcr.VersionId AND mcr.MediaConversionId=@originalFormatId
WHERE " + assetWhere + @"
" + orderAndPaging;

                if (sync)
                {
                    // ToDictionary needs one row per MediaItemId; a second row with the same Id
                    // makes it throw.
                    assets = context.Database.SqlQuery<IndexableAsset>(sql, parameters.ToArray()).ToDictionary(m => m.Id, m => m);
                }
                else
                {
                    assets = await context.Database.SqlQuery<IndexableAsset>(sql, parameters.ToArray()).ToDictionaryAsync(m => m.Id, m => m);
                }

                // No rows means nothing to enrich, so the side queries are skipped.
                if (assets.Count == 0)
                {
                    return new List<IIndexableAsset>();
                }

                // Set only in paged mode. For page keys 1005 to 1207, the side queries fetch every
                // row keyed in that range, including ids that were filtered out of the page; the
                // ContainsKey guards in the callbacks discard those.
                int? minId = null;
                int? maxId = null;
                if (inStatement == null)
                {
                    minId = assets.Keys.Min();
                    maxId = assets.Keys.Max();
                }

                {
                    // Category rows keep their query order, and CategoryId and Category are filled
                    // from the same list, so their positions line up.
                    await this.PopulateKeyedCollection<KeyedIndexableCategory>(sync, context.Database, new AssetQueryParameters(@"
SELECT mic.MediaItemId as [Key], c.CategoryId, c.Name FROM MediaItemCategories mic INNER JOIN Categories c ON mic.categoryId=c.categoryId",
                        "mic.MediaItemId", minId, maxId, exportIndexableAssetsRequest.AssetId),
                        (id, list) =>
                        {
                            // Keys outside the loaded page come back from range queries and are
                            // ignored here.
                            if (!assets.ContainsKey(id))
                            {
                                return;
                            }
                            if (!list.Any())
                            {
                                return;
                            }
                            assets[id].CategoryId = list.Select(c => c.CategoryId).ToArray();
                            assets[id].Category = list.Select(c => c.Name).ToArray();
                        });
                }

                {
                    // The non-generic overload hands over AgreementId values already sorted
                    // ascending for each item.
                    await this.PopulateKeyedCollection(sync, context.Database,
                        new AssetQueryParameters(@"
SELECT MediaItemId as [Key], AgreementId as [Value] FROM MediaItemAgreements", "MediaItemId", minId, maxId, exportIndexableAssetsRequest.AssetId), (id, list) =>
                        {
                            if (!assets.ContainsKey(id))
                            {
                                return;
                            }
                            assets[id].AgreementId = list;
                        });
                }

                {
                    // Each row becomes a ConsentUserAgreementData exposed through
                    // IConsentUserAgreementKey.
                    await this.PopulateKeyedCollection<KeyedIndexableConsentUserAgreementKey>(sync, context.Database,
                        new AssetQueryParameters(@"
SELECT mcua.MediaItemId as [Key], mcua.ConsentUserId, mcua.ConsentAgreementId FROM MediaItemConsentUserAgreements mcua",
                        "mcua.MediaItemId", minId, maxId, exportIndexableAssetsRequest.AssetId), (id, list) =>
                        {
                            if (!assets.ContainsKey(id))
                            {
                                return;
                            }
                            if (!list.Any())
                            {
                                return;
                            }
                            assets[id].ConsentUserAgreements = list.Select(c => new ConsentUserAgreementData { ConsentUserId = c.ConsentUserId, ConsentAgreementId = c.ConsentAgreementId }).Cast<IConsentUserAgreementKey>().ToArray();
                        });
                }

                {
                    // Collection ids per item, sorted ascending by the KeyValue overload.
                    await this.PopulateKeyedCollection(sync, context.Database,
                        new AssetQueryParameters(@"
SELECT MediaItemId as [Key], CollectionId as [Value] FROM CollectionMedia", "MediaItemId", minId, maxId, exportIndexableAssetsRequest.AssetId), (id, list) =>
                        {
                            if (!assets.ContainsKey(id))
                            {
                                return;
                            }
                            assets[id].CollectionId = list;
                        });
                }

                // This query joins through all versions of an item, not only the current one.
                // DISTINCT removes repeated (item, source) pairs that would come from several
                // versions or references.
                await this.PopulateKeyedCollection(sync, context.Database,
                        new AssetQueryParameters(@"
SELECT DISTINCT mv.MediaItemId as [Key], pmcr.PublishingSourceId
FROM MediaVersions mv
INNER JOIN MediaContentReferences mcr ON mv.Id=mcr.VersionId
INNER JOIN PublishedMediaContentReferences pmcr on mcr.MediaContentReferenceId = pmcr.PublishedMediaContentReferenceId", "mv.MediaItemId", minId, maxId, exportIndexableAssetsRequest.AssetId), (id, list) =>
                        {
                            if (!assets.ContainsKey(id))
                            {
                                return;
                            }
                            assets[id].PublishingSourceId = list;
                        });

                {
                    // The WHERE part keeps only rows with a non-empty StringValue and leaves out
                    // the image-analysis definition. The selected Value prefers LongStringValue
                    // when it is not null. The LEFT JOIN keeps metadata that has no language.
                    await this.PopulateKeyedCollection<KeyedIndexableMetadata>(sync, context.Database,
                        new AssetQueryParameters(@"SELECT mi.MediaItemId as [Key], m.MetadataDefinitionId as DefinitionId, mdt.Name as DefinitionType, md.MetadataTypeId as DataTypeId,
    md.Name, l.LanguageCode as Language, ISNULL(m.LongStringValue,m.StringValue) as [Value], m.BooleanValue, m.IntegerValue, m.DecimalValue,
    m.DateTimeValue as DateValue
    FROM MediaItems mi
    INNER JOIN MediaVersions mv ON mi.CurrentVersionId = mv.Id
    INNER JOIN Metadata m ON mv.Id=m.VersionId
    INNER JOIN MetadataDefinitions md ON m.MetadataDefinitionId=md.MetadataDefinitionId
    INNER JOIN MetadataDefinitionTypes mdt ON md.MetadataDefinitionTypeId = mdt.MetadataDefinitionTypeId
    LEFT OUTER JOIN Languages l ON m.LanguageId=l.LanguageId",
                        @"m.StringValue IS NOT NULL AND m.StringValue <> '' and md.MetadataDefinitionId<>" + MetadataDefinitionCache.AzureImageAnalysis.MetadataDefinitionId,
                        null,
                        "mi.MediaItemId", minId, maxId, exportIndexableAssetsRequest.AssetId),

                        (id, list) =>
                        {
                            if (!assets.ContainsKey(id))
                            {
                                return;
                            }
                            assets[id].Metadata = list.Select(k => (IIndexableMetadata)k).ToArray(); ;
                        });
                }

                // The null-conditional makes a null FormatsToIndex compare as false, so
                // conversions are loaded only for a non-empty list.
                if (exportIndexableAssetsRequest.FormatsToIndex?.Count > 0)
                {
                    {
                        List<SqlParameter> formatParameters = new List<SqlParameter>();
                        // The @f prefix keeps format placeholders apart from the @i id
                        // placeholders that the helper adds to the same command.
                        formatParameters.AddRange(exportIndexableAssetsRequest.FormatsToIndex.Select((t, i) => new SqlParameter(String.Format("@f{0}", i), t)));
                        string inStatementF = exportIndexableAssetsRequest.FormatsToIndex.Select((t, i) => string.Format("@f{0}", i)).Csv();
                        string sqlWhere = "mcr.MediaConversionId IN (" + inStatementF + ")";

                        await this.PopulateKeyedCollection<KeyedIndexableConversion>(sync, context.Database,
                            new AssetQueryParameters(@"SELECT mi.MediaItemId as [Key], mcr.MediaConversionId as FormatId, mcr.MediaContentReferenceId+'/'+mcr.Name as Path, mcr.MediaInformation
    FROM MediaItems mi
    INNER JOIN MediaVersions mv ON mi.CurrentVersionId = mv.Id
    INNER JOIN MediaContentReferences mcr ON mv.Id=mcr.VersionId",
                            sqlWhere, formatParameters,
                            "mi.MediaItemId", minId, maxId, exportIndexableAssetsRequest.AssetId),
                            (id, list) =>
                            {
                                if (!assets.ContainsKey(id))
                                {
                                    return;
                                }
                                assets[id].Conversions = list.Select(i => (IIndexableConversion)i).ToArray(); ;
                            }, formatParameters.ToArray());
                    }
                }

                // Every later step works on this list, and the list is also the return value.
                var assetsL = assets.Values.Cast<IIndexableAsset>().ToList();
                {
                    foreach (IIndexableAsset asset in assetsL)
                    {
                        if (asset?.Metadata != null)
                        {
                            // Aspect ratio is set only when both width and height metadata have
                            // integer values. The 1.0 factor forces floating-point division, so
                            // 1920 by 1080 gives about 1.778 instead of 1.
                            var width = asset.Metadata.FirstOrDefault(m => m.DefinitionId == MetadataDefinitionCache.Width.MetadataDefinitionId);
                            var height = asset.Metadata.FirstOrDefault(m => m.DefinitionId == MetadataDefinitionCache.Height.MetadataDefinitionId);
                            if (width?.IntegerValue != null && height?.IntegerValue != null)
                            {
                                asset.AspectRatio = 1.0 * width.IntegerValue.Value / height.IntegerValue.Value;
                            }
                        }
                    }

                    {
                        // Extractor definitions are looked up once per call, not once per asset.
                        IDictionary<int, DbMetadataDefinition> metadataDefinitions = IVObjectFactory.GetInstance<IMetadataDefinitionRepository>().GetByMetadataDefinitionType(MetadataDefinitionTypes.Extractor);

                        var cache = IVObjectFactory.GetInstance<IMetadataDefinitionCache>();
                        int tagsDefinitionId = cache.Tags.MetadataDefinitionId;
                        int descriptionDefinitionId = cache.Description.MetadataDefinitionId;

                        foreach (IIndexableAsset indexableAsset in assetsL)
                        {
                            // Suggestions are collected in this order: name, string extractor
                            // values, comma-split tags, then description. Distinct keeps the first
                            // occurrence of each, so tags "sea, beach,,sea" add "sea" and "beach"
                            // once; RemoveEmptyEntries drops the empty piece between the two
                            // commas.
                            List<string> suggestions = new List<string>();
                            if (!String.IsNullOrWhiteSpace(indexableAsset.Name))
                            {
                                suggestions.Add(indexableAsset.Name);
                            }

                            if (indexableAsset.Metadata != null && indexableAsset.Metadata.Length > 0)
                            {
                                foreach (var metadata in metadataDefinitions.Where(mdd => mdd.Value.MetadataType == MetadataTypes.String))
                                {
                                    // FirstOrDefault takes only the first row for a definition, so
                                    // if several languages are present, only one value is used.
                                    string val = indexableAsset.Metadata.FirstOrDefault(x => x.DefinitionId == metadata.Value.MetadataDefinitionId)?.Value;
                                    if (!string.IsNullOrEmpty(val))
                                    {
                                        suggestions.Add(val);
                                    }
                                }

                                string tags = indexableAsset.Metadata.FirstOrDefault(x => x.DefinitionId == tagsDefinitionId)?.Value;
                                if (!string.IsNullOrEmpty(tags))
                                {
                                    string[] tagArr = tags.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                    suggestions.AddRange(tagArr.Select(x => x.Trim()));
                                }

                                string description = indexableAsset.Metadata.FirstOrDefault(x => x.DefinitionId == descriptionDefinitionId)?.Value;
                                if (!string.IsNullOrEmpty(description))
                                {
                                    suggestions.Add(description);
                                }
                            }


                            indexableAsset.SuggestionData = suggestions.Distinct().ToArray();
                        }
                    }

                    {
                        foreach (IIndexableAsset indexableAsset in assetsL)
                        {
                            // ToLower uses the current culture.
                            indexableAsset.ModifiedByNormalized = indexableAsset.ModifiedBy.ToLower();
                            if (indexableAsset.Metadata != null)
                            {
                                foreach (IIndexableMetadata md in indexableAsset.Metadata)
                                {
                                    if (!string.IsNullOrEmpty(md.Value))
                                    {
                                        // Values that are null or empty are left without a
                                        // NormalizedValue.
                                        md.NormalizedValue = md.Value.ToLower();
                                    }
                                }
                            }
                        }
                    }
                }

                return assetsL;
            }
        }


        /// <summary>
        /// Adapts the generic helper for plain key/value int rows, sorting each key's values
        /// ascending. For rows (7,30) and (7,12), key 7 receives [12,30].
        /// </summary>
        async private Task PopulateKeyedCollection(bool sync, Database database, AssetQueryParameters queryParams, Action<int, int[]> populate)
        {
            await this.PopulateKeyedCollection<KeyValue>(sync, database, queryParams, (key, list) =>
            {
                int[] items = list.Select(i => i.Value).OrderBy(i => i).ToArray();

                populate(key, items);
            });
        }

        /// <summary>
        /// Runs SelectSql with a WHERE clause built from WhereSql plus an id filter, groups the
        /// rows by Key, and calls populate once per key. T must expose Key through IKeyedValue.
        /// </summary>
        async private Task PopulateKeyedCollection<T>(bool sync, Database database, AssetQueryParameters queryParams, Action<int, T[]> populate, params SqlParameter[] sqlParameters) where T : IKeyedValue
        {
            List<object> parameters = new List<object>();
            if (queryParams.SqlParameters != null)
            {
                parameters.AddRange(queryParams.SqlParameters);
            }
            string sqlWhere = queryParams.WhereSql;

            string idWhere = null;
            // An explicit id list takes priority over the range. It reuses @i names, which do not
            // clash with the @f format parameters in the same command.
            if (queryParams.InId != null)
            {
                idWhere = queryParams.IdField + " IN (" + queryParams.InId.Select((id, index) => String.Format("@i{0}", index)).Csv() + ")";
                parameters.AddRange(queryParams.InId.Select((id, index) => new SqlParameter(String.Format("@i{0}", index), id)));
            }
            else if (queryParams.MaxId != null)
            {
                // The range filter is used only when both bounds are set; a MaxId with no MinId
                // adds no id filter.
                if (queryParams.MinId != null)
                {
                    idWhere = queryParams.IdField + ">=@minId AND " + queryParams.IdField + "<=@maxId";
                    parameters.Add(new SqlParameter("@minId", queryParams.MinId.Value));
                    parameters.Add(new SqlParameter("@maxId", queryParams.MaxId.Value));
                }
            }

            if (!String.IsNullOrWhiteSpace(idWhere))
            {
                if (String.IsNullOrWhiteSpace(sqlWhere))
                {
                    sqlWhere = idWhere;
                }
                else
                {
                    sqlWhere += " AND " + idWhere;
                }
            }

            // Refuses to run a query with no condition at all, which would read the whole joined
            // table.
            if (String.IsNullOrWhiteSpace(sqlWhere))
            {
                throw new ArgumentException("You must specify some where condition");
            }

            // SelectSql must not contain its own WHERE, since one is appended here.
            string sql = queryParams.SelectSql + " WHERE " + sqlWhere;

            {
                Stopwatch sw = new Stopwatch();
                List<T> values;
                try
                {
                    sw.Start();
                    if (sync)
                    {
                        values = database.SqlQuery<T>(sql, parameters.ToArray()).ToList();
                    }
                    else
                    {
                        values = await database.SqlQuery<T>(sql, parameters.ToArray()).ToListAsync();
                    }
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    // Rebuilds DECLARE and SET statements for every parameter, so the logged
                    // failure can be pasted and rerun with the same values.
                    string declares = parameters.Cast<SqlParameter>().Select(QuasaRo.Common.Lib.Data.SqlUtil.GenerateDeclareParameterStatement).Aggregate((a, b) => a + "\n" + b);
                    string sets = parameters.Cast<SqlParameter>().Select(QuasaRo.Common.Lib.Data.SqlUtil.GenerateSetParameterStatement).Aggregate((a, b) => a + "\n" + b);

                    // The message includes elapsed time, both timeouts, the parameter script and
                    // the SQL, and the original exception is kept as the inner exception.
                    throw new QuasaRoCoreException(String.Format("Failed to execute the SQL\nElapsed: {0:0.00} s\nCommand Timeout: {1}\nConnection Timeout:{2}\n\n{3}\n\n{4}\n\n{5}\n\n",
                        sw.Elapsed.TotalSeconds, database.CommandTimeout, database.Connection.ConnectionTimeout, declares, sets, sql), ex);
                }

                // Grouping gathers all rows of one media item, so each callback gets that item's
                // complete set at once.
                var newCollection = from i in values
                                    group i by i.Key into g
                                    select new
                                    {
                                        Key = g.Key,
                                        Items = g.Select(i => i).ToList()
                                    };

                var itemsByKey = newCollection.ToDictionary(c => c.Key, c => c.Items);

                // Keys with no rows never reach populate, so those assets keep their default field
                // values.
                foreach (int key in itemsByKey.Keys)
                {
                    populate(key, itemsByKey[key].ToArray());
                }
            }
        }
    }
}
