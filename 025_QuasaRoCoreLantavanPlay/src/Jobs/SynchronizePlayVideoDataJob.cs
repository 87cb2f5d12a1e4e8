/*
 * Scheduled job that keeps stored Play video manifest URLs matching what the Play client reports
 * for each asset. The constructor looks up the Play storage type row and builds a helper from its
 * settings, logging any failure. Run loads the non-deleted references of that storage type, groups
 * them by version and passes each group to UpdateManifestUrls. That method reads the asset through
 * the original-format reference, then rewrites the original's storage value and any JSON manifest
 * reference whose URL differs.
 */
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Html;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Scheduler;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using ILog = QuasaRo.Core.Common.Logging.ILog;

namespace QuasaRo.Core.Lantavan.Play.Jobs;

[ScheduledJob(Id = JobId)]
public class SynchronizePlayVideoDataJob : IScheduledJob2, IDisposable
{
    public const string JobId = "SynchronizePlayVideoDataJob";
    private static readonly ILog Log = LogManager.GetLogger(typeof(SynchronizePlayVideoDataJob));
    private static readonly IApplicationInstanceCache ApplicationInstance = IVObjectFactory.GetInstance<IApplicationInstanceCache>();
    /// <summary>
    /// Matched against the Type column of MediaStorageTypes to find the row for this storage.
    /// </summary>
    private static string AssemblyUnqualifiedName = (typeof(LantavanPlayStorage)).AssemblyUnqualifiedName();
    private readonly IMediaContentRepository MediaContentRepository;
    private LantavanPlayHelper? Helper;
    private readonly DbMediaStorageType? StorageType;

    public SynchronizePlayVideoDataJob()
    {
        MediaContentRepository = IVObjectFactory.GetInstance<IMediaContentRepository>();

        try
        {
            // If no row matches, this yields null and reading Settings on the next line throws.
            // The catch logs it, StorageType stays null, and Run then returns without doing
            // anything.
            StorageType = GetPlayStorageType();

            var config = LantavanPlayConfiguration.Parse(StorageType.Settings);
            Helper = LantavanPlayHelper.Create(config);
        }
        catch (Exception ex)
        {
            Log.Error(@"Error constructing the job.", ex);
        }
    }

    public void Dispose()
    {
    }

    public void Run(ICancellationToken cancellationToken)
    {
        var queryArgs = new FindMediaContentReferenceQuery
        {
            Deleted = false,
            MediaStorageTypeId = StorageType?.MediaStorageTypeId
        };

        // Null here means the storage type was not found during construction, so there is nothing
        // to query.
        if (queryArgs.MediaStorageTypeId == null)
        {
            return;
        }

        // Load Play references
        var references = MediaContentRepository.FindMediaContentReferences(queryArgs);

        // Group by asset version
        var assetVersions = references
            .Select(r => r.VersionId)
            .Distinct()
            .ToList();

        // Aggregate without a seed throws on an empty sequence, so this return also protects the
        // print line below.
        if (!assetVersions.Any()) return;

        // For versions 5 and 9 this gives "5,9"; a single version is printed as is.
        var print = assetVersions.Count > 1 ? assetVersions.Select(id => $"{id}").Aggregate((a, b) => a + "," + b) : assetVersions[0].ToString();
        Log.Info($"Found {references.Count} Play assets to process. Version IDs: [{print}]");

        foreach (var versionId in assetVersions)
        {
            // Cancellation is checked only between versions, so a version already being updated is
            // finished first.
            cancellationToken.ThrowIfCancellationRequested();

            // The full reference list is filtered again for each version, so the work grows with
            // versions times references.
            var items = references.Where(r => r.VersionId == versionId).ToList();
            UpdateManifestUrls(items);
        }

        Log.Info("The job was successfully executed!");
    }

    #region Private

    private static DbMediaStorageType GetPlayStorageType()
    {
        using var ctx = IVContext.CreateContext();

        return ctx.MediaStorageTypes.FirstOrDefault(ms => ms.Type == AssemblyUnqualifiedName);
    }

    /// <summary>
    /// Updates Original, Preview and Thumbnail format download
    /// URLs
    /// </summary>
    /// <param name="references"></param>
    private void UpdateManifestUrls(List<DbMediaContentReference> references)
    {
        var originalReferences = references.Where(r => r.MediaFormatId == ApplicationInstance.OriginalFormat.Id);
        // Single throws unless the version has exactly one original-format reference. The
        // exception leaves Run, and the remaining versions are skipped.
        var originalReference = originalReferences.Single();

        Log.Info($"Processing version {originalReference.VersionId}/{originalReference.Name}...");
        // A storage value that cannot be parsed stops the run the same way.
        var storageValue = LantavanPlayStorageValue.Parse(originalReference.MediaStorageValue) ?? throw new QuasaRoCoreException("Failed to parse MediaServiceStorageValue");

        // Get latest manifest url
        var asset = Helper!.Client.GetAsset(storageValue.AssetId);

        // Update reference if needed
        if (!string.IsNullOrEmpty(asset.ManifestUrl) && storageValue.Url != asset.ManifestUrl)
        {
            Log.Info($"Updating original, version {originalReference.VersionId}/{originalReference.MediaContentReferenceId} => manifest url: '{asset.ManifestUrl}'");
            storageValue.Url = asset.ManifestUrl;

            MediaContentRepository.UpdateReference(originalReference.MediaContentReferenceId, dbref =>
            {
                dbref.MediaStorageValue = storageValue.ToJson();
                dbref.DateModified = DateTime.UtcNow;
            });
        }

        // Except uses the entities' default equality and re-enumerates the lazy originalReferences
        // query.
        var others = references.Except(originalReferences);
        foreach (var item in others)
        {
            // Only JSON references are rewritten; references with any other content type stay
            // untouched.
            if (item.ContentType == @"application/json")
            {
                var playData = JsonConvert.DeserializeObject<LantavanPlayData>(item.MediaStorageValue);
                // Single on Sources throws if the stored data holds more or fewer than one source.
                // When the URL differs, the whole data is replaced with one HLS source.
                if (!string.IsNullOrEmpty(asset.ManifestUrl) && playData != null && playData.Sources != null && playData.Sources.Single().Src != asset.ManifestUrl)
                {
                    Log.Info($"Updating json manifest, version {originalReference.VersionId}/{originalReference.MediaContentReferenceId} => manifest url: '{asset.ManifestUrl}'");
                    var data = new LantavanPlayData
                    {
                        Sources = new[]
                        {
                            new Html5VideoSource
                            {
                                // The null-forgiving operator relies on the IsNullOrEmpty check in
                                // the enclosing condition.
                                Src = asset.ManifestUrl!,
                                Type = @"application/x-mpegURL",
                            }
                        }
                    };

                    MediaContentRepository.UpdateReference(item.MediaContentReferenceId, dbref =>
                    {
                        dbref.MediaStorageValue = JsonConvert.SerializeObject(data);
                        dbref.DateModified = DateTime.UtcNow;
                    });
                }
            }
        }
    }

    #endregion Private
}
