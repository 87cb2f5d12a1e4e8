/*
 * Batch job that grows a vault to a configured asset count by copying assets it already holds. It
 * reads the vault's item count, then pages through the vault's items in descending id order, at
 * most 100 per page. For each item it streams the original-format content in 3 MiB chunks into an
 * upload, stores that upload as a new item in the same vault, and saves it with the source item's
 * custom metadata. The page offset wraps to zero once it reaches the starting item count, so the
 * same items are copied again until enough copies exist. Every step is timed in one shared trace
 * that appears in the progress messages and the result.
 */
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Serialization;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Jobs;
using QuasaRo.Core.Telemetry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QuasaRo.Core.Service.Jobs
{
   public class DuplicateContentInVaultBatchJob : BatchJob<DuplicateContentInVaultBatchJobConfiguration>
   {
      private static readonly ILog Log = LogManager.GetLogger(typeof(DuplicateContentInVaultBatchJob));

      public override string Execute(IBatchJobLogger logger, QuasaRo.Abstractions.ICancellationToken cancellationToken)
      {
         // Each Measure block below adds the time of one named step to this trace, and
         // ToMarkdownString renders the totals.
         PerformanceTrace trace = new PerformanceTrace();
         logger.UpdateProgress(0, "Initiating job");
         QuasaRo.Core.Common.Services.IVaultService vaultService = IVObjectFactory.GetInstance<QuasaRo.Core.Common.Services.IVaultService>();
         VaultStatisticsQuery statsQuery = new VaultStatisticsQuery();
         statsQuery.Filter.Id = Configuration.VaultId;
         VaultStatistics stats = vaultService.FindStatistics(statsQuery).FirstOrDefault();
         if (stats == null)
         {
            throw new QuasaRoCoreException($"Cannot get vault statistics for vault {this.Configuration.VaultId}");
         }
         // Number of copies still needed, e.g. a target of 250 in a vault holding 100 items gives
         // 150.
         int numDuplicative = this.Configuration.TargetNumberOfAssets - stats.NoOfItems;
         if (numDuplicative <= 0)
         {
            return "Vault already contains the number of requested assets";
         }

         // The item count read before any copying bounds the paging offset, so only positions
         // within the starting count are ever skipped to.
         int numToFetch = stats.NoOfItems;
         if (numToFetch < 1)
         {
            throw new QuasaRoCoreException("Cannot duplicate content in an empty vault");
         }

         // At most 100 items are fetched per query.
         int fetchSize = 0x64;
         // 3 MiB chunk buffer, allocated once and reused for every item and chunk.
         byte[] buffer = new byte[0x300000];
         IInnerMediaService innerMediaService = IVObjectFactory.GetInstance<IInnerMediaService>();
         int offset = 0;
         int remaining = numDuplicative;
         while (remaining > 0)
         {
            int offsetToUse = offset;
            // Wrap the offset back to the start once it passes the starting item count. With 150
            // copies from 100 items, the first page is Skip 0 Take 100 and leaves offset at 100.
            // The second page wraps to Skip 0 Take 50.
            if (offsetToUse >= numToFetch)
            {
               offsetToUse = 0;
            }
            // Never request more items than copies still needed, so one page cannot overshoot the
            // target.
            int numFetched = Math.Min(fetchSize, remaining);
            offset = offsetToUse + numFetched;
            MediaItemQuery query = new MediaItemQuery();
            query.Filter.VaultId.Add(this.Configuration.VaultId);
            query.Filter.SortOrder = MediaItemSortOrders.MediaItemIdDescending;
            query.Filter.Take = numFetched;
            query.Filter.Skip = offsetToUse;
            query.Populate.MediaFormats.Add(new OriginalFormat());
            // Only custom metadata is loaded; it is what gets copied onto each new item.
            query.Populate.Metadata.Add(new MetadataQuery() { Filter = { MetadataDefinitionType = MetadataDefinitionTypes.Custom } });
            List<MediaItem> mediaItems;
            using (var measurement = trace.Measure("QueryAssets"))
            {
               try
               {
                  mediaItems = innerMediaService.Find(query);
               }
               catch (Exception ex)
               {
                  // The failing query is logged as JSON, and the bare throw keeps the original
                  // exception and stack.
                  Log.Error("Query assets Find( " + JsonConverter.Default.Serialize(query) + " )", ex);
                  throw;
               }
            }
            // An empty page would leave remaining unchanged and loop forever, so it stops the job
            // instead.
            if (mediaItems.Count == 0)
            {
               throw new QuasaRoCoreException($"Find Skip:{query.Filter.Skip} Take:{query.Filter.Take} returned 0 items");
            }

            var innerContentService = IVObjectFactory.GetInstance<IInnerMediaContentService>();
            var originalFormat = IVObjectFactory.GetInstance<QuasaRo.Core.Common.Services.IMediaFormatService>().OriginalFormat;
            var mcRepo = IVObjectFactory.GetInstance<IMediaContentRepository>();
            var uploadService = IVObjectFactory.GetInstance<QuasaRo.Common.Services.IUploadService>();
            foreach (var mi in mediaItems)
            {
               // Share of copies already made, e.g. 75 of 150 done gives 50.
               int percentage = (int)(100.0 * (numDuplicative - remaining) / numDuplicative);
               logger.UpdateProgress(percentage, $"Duplicating asset {mi.Id} ({this.Configuration.TargetNumberOfAssets - remaining} of {this.Configuration.TargetNumberOfAssets}){Environment.NewLine}{trace.ToMarkdownString()}");
               DbMediaContentReference dbMediaContentReference;
               using (var measurement = trace.Measure("GetMediaContentReference"))
               {
                  // Content reference of the original format for the item's current version.
                  dbMediaContentReference = mcRepo.GetMediaContentReferenceRaw(mi.CurrentVersionId, originalFormat.Id);
               }
               BinaryHttpMediaContent origContent;
               using (var measurement = trace.Measure("GetMediaContent"))
               {
                  // The as cast yields null for content of any other type, which the check below
                  // turns into an error.
                  origContent = innerContentService.GetMediaContent(dbMediaContentReference, MediaContentRequestParameters.Stream) as BinaryHttpMediaContent;
               }
               if (origContent == null)
               {
                  throw new QuasaRoCoreException("Cannot GetMediaContent for dbMediaContentReference " + dbMediaContentReference.MediaContentReferenceId);
               }
               using (var contentStream = origContent.ContentSource.GetStream())
               {
                  // The first upload call gets a null id, and each later chunk passes back the id
                  // returned by the previous call, so all chunks go under one upload.
                  string uploadId = null;
                  int read;
                  do
                  {
                     using (var measurement = trace.Measure("Read"))
                     {
                        // Reading stops early only at end of stream, so a short read marks the
                        // last chunk and ends the loop below.
                        read = StreamExtensions.ReadExact(contentStream, buffer, 0, buffer.Length);
                     }
                     using (var measurement = trace.Measure("UploadFileContent"))
                     {
                        // Wraps only the bytes actually read, not the whole buffer.
                        using (var ms = new MemoryStream(buffer, 0, read))
                        {
                           uploadId = uploadService.UploadFileContent(ms, uploadId);
                        }
                     }
                  }
                  while (read >= buffer.Length);

                  MediaItem newMediaItem;
                  using (var measurement = trace.Measure("StoreContentInVault"))
                  {
                     // Creates a new item in the configured vault from the finished upload,
                     // reusing the source's name and content type.
                     newMediaItem = innerContentService.StoreContentInVault(uploadId, origContent.Name, origContent.ContentType, this.Configuration.VaultId);
                  }
                  // A new list holding the source item's metadata, which was loaded with the query
                  // filter above.
                  newMediaItem.Metadata = new List<QuasaRo.Common.Data.Metadata>(mi.Metadata);
                  using (var measurement = trace.Measure("Save"))
                  {
                     innerMediaService.Save(new List<QuasaRo.Common.Data.MediaItem> { newMediaItem }, MediaServiceSaveOptions.Metadata | MediaServiceSaveOptions.MustBeRoot);
                  }
               }
               // Counts one finished copy and leaves the page loop as soon as the target is
               // reached.
               remaining--;
               if (remaining <= 0) break;
            }
         }
         return $"Duplicated {numDuplicative} assets to a total of {this.Configuration.TargetNumberOfAssets} in vault {this.Configuration.VaultId}{Environment.NewLine}{trace.ToMarkdownString()}";
      }
   }

   public class DuplicateContentInVaultBatchJobConfiguration
   {
      public int VaultId { get; set; }

      /// <summary>
      /// The total number of assets the vault should contain after the job has been completed
      /// </summary>
      public int TargetNumberOfAssets { get; set; }

   }
}
