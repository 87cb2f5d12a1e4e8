/*
 * Keeps the media database in step with the files under each configured storage folder. Start sets
 * up one recursive watcher per existing folder, and the watchers' Created, Deleted and Renamed
 * events go into a concurrent queue. Start also runs a full scan on one background worker and a
 * queue consumer on another. Both workers hold the same lock while they work, so a scan and a
 * batch of changes never overlap; the consumer gives the lock up only while it sleeps in
 * Monitor.Wait, and pulses raised for new queue entries wake it there. Files with no registered
 * reference get a new media item, and media items whose registered file is gone are deleted.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Transactions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Lib.IO;
using IMediaContentService = QuasaRo.Core.Common.Services.IMediaContentService;
using IMediaService = QuasaRo.Core.Common.Services.IMediaService;
using IMediaVersionService = QuasaRo.Core.Common.Services.IMediaVersionService;
using IMediaFormatService = QuasaRo.Core.Common.Services.IMediaFormatService;
using QuasaRo.Core.Storage.Data;
using QuasaRo.Core.Transactions;

namespace QuasaRo.Core.Storage.FolderStorage
{
	internal class FolderScanner
	{
		/// <summary>
		/// Filled from watcher callback threads and drained only by MonitorChanges; each entry
		/// carries its folder config id so a batch can be split by folder.
		/// </summary>
		private readonly ConcurrentQueue<FolderStoreFileChange> _changes = new ConcurrentQueue<FolderStoreFileChange>();
		/// <summary>
		/// Held by ScanAllFolders for a whole scan and by MonitorChanges for its whole run, and
		/// also the Wait/Pulse signal between event producers and the consumer.
		/// </summary>
		private readonly object _monitorChangesLock = new object();
		private readonly int _folderStorageTypeId;

		private BackgroundWorker _folderScanWorker;
		private BackgroundWorker _monitorChangeQueueWorker;
		/// <summary>
		/// Both the reference lookup and every created reference use this format id, so only
		/// original-format references count as registered files.
		/// </summary>
		private readonly int _originalFormatId;

		private static readonly ILog Log = Common.Logging.LogManager.GetLogger(typeof(FolderScanner));
		private readonly IMediaContentService _mediaContentService;
		private readonly IMediaService _mediaService;
		private readonly IMediaVersionService _mediaVersionService;
		private readonly FolderStorage _folderStorage;
		private readonly IMetadataService _metadataService;
		private List<RestartableFileWatcher> _watchers;
		/// <summary>
		/// Either 0 or 1; it is 1 while a pulse is queued to the thread pool and not yet delivered.
		/// </summary>
		private int _pulseQueued;

	    /// <summary>
	    /// Resolves the services once through the container; the format service is used only to
	    /// read the original format id.
	    /// </summary>
	    public FolderScanner(int folderStorageTypeId, FolderStorage folderStorage)
		{
			if (folderStorage == null)
			{
				throw new ArgumentNullException("folderStorage");
			}

			_folderStorageTypeId = folderStorageTypeId;

			_folderStorage = folderStorage;
			var coreServiceFactory = IVObjectFactory.GetInstance<ICoreServiceFactory>();
			var mediaFormatService = coreServiceFactory.GetService<IMediaFormatService>();
			_mediaService = coreServiceFactory.GetService<IMediaService>();
			_mediaVersionService = coreServiceFactory.GetService<IMediaVersionService>();
			_mediaContentService = coreServiceFactory.GetService<IMediaContentService>();
			_metadataService = coreServiceFactory.GetService<IMetadataService>();
			_originalFormatId = mediaFormatService.OriginalFormat.Id;
		}

		public void Start()
		{
			Log.Debug("Starting watchers for folders");
			// A repeated Start replaces the old watchers; a failing Dispose is logged so the
			// remaining watchers are still disposed.
			if (_watchers != null)
			{
				try
				{
					foreach (var watcher in _watchers)
					{
						try
						{
							watcher.Dispose();
						}
						catch (Exception ex)
						{
							Log.Error("Unable to dispose watcher", ex);
						}
					}
				}
				catch (Exception ex)
				{
					Log.Error("Unable to dispose all watchers", ex);
				}

				_watchers = null;
			}
			_watchers = new List<RestartableFileWatcher>();
			foreach (var storeFolder in FolderStorageConfigurationHelper.Folders)
			{
				// A folder missing at start gets no watcher and stays unwatched even if it appears
				// later.
				if (!Directory.Exists(storeFolder.Path))
				{
					Log.Debug(string.Format("Folder {0}, {1} does not exist. Monitoring disabled.", storeFolder.Id, storeFolder.Path));
					continue;
				}
				// Watches the whole tree with a 16384-byte event buffer and a five-minute restart
				// timeout. Only Created, Deleted and Renamed are wired below, so an edit to an
				// existing file queues nothing.
				var watcher = new RestartableFileWatcher
							  {
								  Path = storeFolder.Path,
								  IncludeSubdirectories = true,
								  InternalBufferSize = 16384,
								  RestartTimeout = new TimeSpan(0, 5, 0),
								  EnableRestart = true
							  };
				_watchers.Add(watcher);
				// Each handler captures its own folder element, so its changes are tagged with the
				// right folder id.
				var config = storeFolder;
				watcher.Renamed += (sender, args) => FileRenamed(args, config);
				watcher.Created += (sender, args) => FileChanged(args, config);
				watcher.Deleted += (sender, args) => FileChanged(args, config);
				watcher.EnableRaisingEvents = true;
			}

			// A non-null field means a worker was started and not yet cleared by Stop, so a second
			// Start does not launch another.
			if (_folderScanWorker != null)
			{
				Log.Debug(string.Format("Cannot create a folder scan since one is already present. Busy: {0}", _folderScanWorker.IsBusy));
			}
			else
			{
				_folderScanWorker = new BackgroundWorker
				{
					WorkerSupportsCancellation = true
				};
				_folderScanWorker.DoWork += (sender, args) => ScanAllFolders(args);
				_folderScanWorker.RunWorkerAsync();
			}

			if (_monitorChangeQueueWorker != null)
			{
				Log.Warn(string.Format("Cannot create a change queue monitor since one is already present. Busy: {0}", _monitorChangeQueueWorker.IsBusy));
			}
			else
			{
				_monitorChangeQueueWorker = new BackgroundWorker
				{
					WorkerSupportsCancellation = true
				};
				_monitorChangeQueueWorker.DoWork += (sender, args) => MonitorChanges(args);
				_monitorChangeQueueWorker.RunWorkerAsync();
			}
		}

		/// <summary>
		/// The scan is cancelled and the watchers are disposed first, so no new events arrive. Only
		/// after the scan has ended and released the lock is the consumer cancelled and woken with
		/// PulseAll, because it sees CancellationPending only after Wait returns. Both waits poll
		/// IsBusy every 100 ms with no time limit.
		/// </summary>
		public void Stop()
		{
			try
			{
				if (_folderScanWorker != null && _folderScanWorker.IsBusy)
				{
					Log.Debug("Stopping folder scan worker");
					_folderScanWorker.CancelAsync();
				}
				if (_watchers != null)
				{
					Log.Debug("Stopping watchers");
					foreach (var watcher in _watchers)
					{
						watcher.Dispose();
					}
					_watchers.Clear();
					_watchers = null;
				}

				if (_folderScanWorker != null)
				{
					while (_folderScanWorker.IsBusy)
					{
						Thread.Sleep(100);
					}
					_folderScanWorker = null;
					Log.Debug("Stopped folder scan worker");
				}
				if (_monitorChangeQueueWorker != null && _monitorChangeQueueWorker.IsBusy)
				{
					Log.Debug("Stopping monitor change queue worker");
					_monitorChangeQueueWorker.CancelAsync();
					// PulseAll needs the lock, which the consumer gives up only while waiting, so
					// this blocks until the consumer is idle in Monitor.Wait.
					lock (_monitorChangesLock)
					{
						Monitor.PulseAll(_monitorChangesLock);
					}
					while (_monitorChangeQueueWorker.IsBusy)
					{
						Thread.Sleep(100);
					}

					_monitorChangeQueueWorker = null;
					Log.Debug("Stopped Monitor Change Queue Worker");
				}
			}
			catch (Exception ex)
			{
				Log.Error("Unable to stop folder scan worker", ex);
			}
		}

		private void FileChanged(FileSystemEventArgs args, FolderConfigurationElement config)
		{
			// Created and Deleted events both land here; the kind of change travels in ChangeType.
			_changes.Enqueue(new FolderStoreFileChange {Path = args.FullPath, FolderConfigId = config.Id, ChangeType = args.ChangeType});
			PulseChanges();
		}

		private void FileRenamed(RenamedEventArgs args, FolderConfigurationElement config)
		{
			_changes.Enqueue(new FolderStoreFileChange { Path = args.FullPath, OldPath = args.OldFullPath, FolderConfigId = config.Id, ChangeType = args.ChangeType });
			PulseChanges();
		}

		private void PulseChanges()
		{
			// The pulse waits for the lock on a pool thread, so the watcher thread never blocks.
			// Only one such pulse is pending at a time.
			if (Interlocked.Exchange(ref _pulseQueued, 1) == 1)
			{
				return;
			}
			ThreadPool.QueueUserWorkItem(state =>
			{
				lock (_monitorChangesLock)
				{
					// The flag is cleared under the lock and before the pulse, so an event
					// enqueued after this point schedules a fresh pulse instead of relying on this
					// one.
					Interlocked.Exchange(ref _pulseQueued, 0);
					Monitor.Pulse(_monitorChangesLock);
				}
			});
		}

		/// <summary>
		/// Runs for the worker's lifetime while holding the lock. In each round it waits only if
		/// the queue is empty, drains everything queued into per-folder lists, and for each folder
		/// first adds created or renamed-to files, then removes deleted or renamed-from ones.
		/// </summary>
		private void MonitorChanges(DoWorkEventArgs e)
		{
			Log.Debug("Waiting for lock");
			// Captured once; the loop ends when this worker reports CancellationPending, which
			// Stop follows with a pulse.
			var worker = _monitorChangeQueueWorker;
			lock (_monitorChangesLock)
			{
				try
				{
					Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
					Log.Debug("Monitor changes started");
					while (!e.Cancel && (worker == null || !worker.CancellationPending))
					{
						// A non-empty queue skips the wait, so entries queued during the last
						// batch are handled at once. Their pending pulse, delivered when this
						// thread next waits, may then find an empty queue, which is only logged.
						if (_changes.Count == 0)
						{
							Log.Debug("Starting to wait for pulse");
							Monitor.Wait(_monitorChangesLock);
							Log.Debug(string.Format("MonitorChanges received pulse, starting to process queue ({0})", _changes.Count));
						}
						var foldersWithChanges = new Dictionary<int, List<FolderStoreFileChange>>();
						while (!_changes.IsEmpty)
						{
							FolderStoreFileChange change;
						    // A failed TryDequeue is skipped, and the loop checks IsEmpty again.
						    if (!_changes.TryDequeue(out change))
						    {
						        continue;
						    }
						    List<FolderStoreFileChange> changesForStore;
						    if (foldersWithChanges.ContainsKey(change.FolderConfigId))
						    {
						        changesForStore = foldersWithChanges[change.FolderConfigId];
						    }
						    else
						    {
						        changesForStore = new List<FolderStoreFileChange>();
						        foldersWithChanges.Add(change.FolderConfigId, changesForStore);
						    }
						    changesForStore.Add(change);
						}
					    if (foldersWithChanges.Count == 0)
					    {
					        Log.Debug("No changes found, aborting.");
					    }
					    else
					    {
					        foreach (var folderChange in foldersWithChanges)
					        {
					            if (e.Cancel)
					            {
					                break;
					            }
					            var folderId = folderChange.Key;
					            Log.Debug(string.Format("Starting processing folder {0} with {1} changes.",
					                folderId, folderChange.Value.Count));
					            // The configuration is looked up again, so changes tagged with an
					            // id that is no longer configured are dropped.
					            var config =
					                FolderStorageConfigurationHelper.Folders.FirstOrDefault(f => f.Id == folderId);
					            if (config == null)
					            {
					                Log.Error(string.Format("Cannot find folder configuration for {0}. Ignoring {1} changes.",
					                    folderId, folderChange.Value.Count));
					                continue;
					            }
					            var filesToAdd = folderChange.Value
					                .Where(x => x.ChangeType == WatcherChangeTypes.Created).Select(x => x.Path).ToList();
					            var renamedNewFiles = folderChange.Value
					                .Where(x => x.ChangeType == WatcherChangeTypes.Renamed).Select(x => x.Path).ToList();
					            filesToAdd.AddRange(renamedNewFiles);
					            // A folder created, moved in or renamed brings its files, each added as a
					            // created file is (once, though the files raised events of their own).
					            filesToAdd = filesToAdd.SelectMany(file => Directory.Exists(file) ? Directory.GetFiles(file, "*", SearchOption.AllDirectories) : new[] { file }).Distinct().ToList();
					            Log.Debug(string.Format("Found {0} files to add.", filesToAdd.Count));
					            // Each added file takes its matching reference out of the
					            // registered list. The leftovers are the references that no added
					            // file matched, and the removal step matches only against them, so
					            // a file re-added in the same batch is not deleted.
					            var leftovers = IterateAllMissingFilesAndAddThem(e, config, filesToAdd);
					            if (e.Cancel)
					            {
					                break;
					            }
					            var filesRemoved = folderChange.Value
					                .Where(x => x.ChangeType == WatcherChangeTypes.Deleted).Select(x => x.Path).ToList();
					            var renamedOldFiles = folderChange.Value
					                .Where(x => x.ChangeType == WatcherChangeTypes.Renamed).Select(x => x.OldPath).ToList();
					            // Renamed-from paths count as removals. Leftovers become full
					            // paths under config.Path: a removed entry C:\store\raw pulls in a
					            // leftover stored as raw\a.jpg, because C:\store\raw\a.jpg starts
					            // with C:\store\raw\ when case is ignored.
					            filesRemoved.AddRange(renamedOldFiles);
					            // A folder deleted, moved out or renamed takes its registered files along.
					            filesRemoved.AddRange(leftovers.Select(r => Path.Combine(config.Path, r.GetStorageRelativePath()))
					                .Where(file => filesRemoved.Any(folder => file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.CurrentCultureIgnoreCase))).ToList());
					            Log.Debug(string.Format("Found {0} files to remove.", filesRemoved.Count));
					            // Each removed path is matched to at most one leftover reference;
					            // paths that were never registered drop out here.
					            var removeReferences = filesRemoved
					                .Select(removedFile => config.FindMatch(leftovers, removedFile)).Where(dbMediaContentReference => dbMediaContentReference != null)
					                .ToList();
					            Log.Debug(string.Format("Found {0} matching db entries to remove.", removeReferences.Count));
					            DeleteMediaItems(removeReferences);
					        }
					    }
					}
				}
				finally
				{
					// Priority is restored because the worker ran on a thread-pool thread that
					// goes back to the pool.
					Thread.CurrentThread.Priority = ThreadPriority.Normal;
				}
			}
		}

		/// <summary>
		/// Lazy breadth-first walk: each directory's subdirectories are queued before its files are
		/// yielded, so files come level by level. Cancellation is checked before each directory and
		/// before each file, and a directory that cannot be listed throws out of the enumeration to
		/// the caller.
		/// </summary>
		private static IEnumerable<string> IterateAllFiles(string folderPath, CancelEventArgs e)
		{
			var dirsToParse = new Queue<string>();
			dirsToParse.Enqueue(folderPath);
			while (dirsToParse.Count > 0)
			{
				if (e.Cancel)
				{
					break;
				}
				var currentDir = dirsToParse.Dequeue();
				foreach (var subDir in Directory.GetDirectories(currentDir))
				{
					dirsToParse.Enqueue(subDir);
				}
				var files = Directory.GetFiles(currentDir);
				foreach (var file in files.TakeWhile(file => !e.Cancel))
				{
					yield return file;
				}
			}
		}

		/// <summary>
		/// Reconciles every configured folder in full: unregistered files are added, and media
		/// items whose reference matched no file are deleted. An error in one folder is logged, and
		/// the scan goes on with the next folder.
		/// </summary>
		private void ScanAllFolders(CancelEventArgs e)
		{
			Log.Debug("DoWork started, waiting for lock");
			var worker = _folderScanWorker;
			// A cancelled worker cancels the scan: its steps read e.Cancel.
			bool Cancelled() => e.Cancel = e.Cancel || (worker != null && worker.CancellationPending);
			lock (_monitorChangesLock)
			{
				Log.Debug("Lock achieved, starting work.");
				try
				{
					Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
					foreach (var folder in FolderStorageConfigurationHelper.Folders)
					{
						if (Cancelled())
						{
							return;
						}
						Log.Debug(string.Format("Starting scan of folder {0}, {1}, to vault {2}", folder.Id, folder.Path, folder.VaultId));
						try
						{
							var folderPath = folder.Path;
							if (Directory.Exists(folderPath))
							{
								// TakeWhile calls Cancelled for each file, so a cancel during the
								// walk stops the enumeration and sets e.Cancel.
								var referencesWithoutFiles = IterateAllMissingFilesAndAddThem(e, folder,
									IterateAllFiles(folderPath, e).TakeWhile(file => !Cancelled()));

								// A cancelled scan has not seen every file, so its leftover list
								// still holds references whose files exist; returning here keeps
								// those from being deleted.
								if (e.Cancel)
								{
									return;
								}

								DeleteMediaItems(referencesWithoutFiles);
							}
							else
							{
								Log.Error("Directory specified by configuration '" + folder.Path + "' is not found. Skipping folder.");
							}
						}
						catch (Exception ex)
						{
							Log.Error(string.Format("Error while parsing folder {0} ({1})", folder.Path, folder.Id), ex);
						}
					}
				}
				finally
				{
					Thread.CurrentThread.Priority = ThreadPriority.Normal;
				}
				
				// Entries queued during the scan are handed to the consumer now; this pulse wakes
				// it only if it is already in Monitor.Wait.
				if (_changes.Count > 0)
				{
					Log.Debug("Changes occured during scan, pulse lock");
					Monitor.Pulse(_monitorChangesLock);
				}
			}
		}

		/// <summary>
		/// Deletes whole media items. References are mapped to distinct version ids and those
		/// versions to distinct media item ids, so each item is deleted once: three references on
		/// two versions of one item give a single delete. Null or empty input does nothing.
		/// </summary>
		private void DeleteMediaItems(ICollection<DbMediaContentReference> referencesWithoutFiles)
		{
			if (referencesWithoutFiles != null && referencesWithoutFiles.Count > 0)
			{
				Log.Debug(string.Format("Marking {0} references as deleted", referencesWithoutFiles.Count));
				var mediaItemIds =
					_mediaVersionService.GetMediaVersions(referencesWithoutFiles.Select(r => r.VersionId).Distinct().ToList())
						.Select(v => v.MediaItemId).Distinct();
				foreach (var mediaId in mediaItemIds)
				{
					Log.Debug(string.Format("Deleting media item {0}", mediaId));
					_mediaService.DeleteMediaItem(mediaId);
				}
			}
		}

		/// <summary>
		/// A registered file is one with a non-deleted, original-format reference of this storage
		/// type and folder. A file that matches such a reference removes it from the list, and any
		/// other file is stored. The returned list holds the references no given file matched; null
		/// comes back if e.Cancel is set before a file is processed.
		/// </summary>
		private  List<DbMediaContentReference> IterateAllMissingFilesAndAddThem(CancelEventArgs e, FolderConfigurationElement config, IEnumerable<string> filesEnumerable)
		{
			var query = new FindMediaContentReferenceQuery
						{
							MediaStorageTypeId = _folderStorageTypeId,
							MediaStorageId = config.Id,
							MediaFormatId = _originalFormatId,
							Deleted = false
						};
			var references = _mediaContentService.FindMediaContentReferences(query);
			Log.Debug(string.Format("FolderStorage {0} has {1} items registered.", config.Id, references.Count));

			foreach (var file in filesEnumerable)
			{
				try
				{
					if (e.Cancel)
					{
						return null;
					}
				    var referenceWithFile = config.FindMatch(references, file);
				    if (referenceWithFile != null)
				    {
				        references.Remove(referenceWithFile);
				        continue;
				    }
				    var fileInfo = new FileInfo(file);
				    SaveFileToFolderStorage(fileInfo, config);
				}
				catch (Exception ex)
				{
					Log.Warn("Unable to store file in storage " + file, ex);
				}
			}

			return references;
		}

		private void SaveFileToFolderStorage(FileInfo fileInfo, FolderConfigurationElement folderConfig)
		{
		    // An empty filter list includes every file; otherwise the file must match at least one
		    // filter name.
		    var include = folderConfig.Filter.Count == 0;
			var relevantFilePath = folderConfig.GetLocalPath(fileInfo.FullName);
			foreach (FolderFilterConfigurationElement filter in folderConfig.Filter)
			{
				if (!fileInfo.Matches(filter.Name)) continue;
			    include = true;
			    break;
			}

		    if (!include)
		    {
		        Log.Debug("Ignoring file " + relevantFilePath + ". Not matched by any include");
		        return;
		    }

		    Log.Debug("Storing file " + relevantFilePath + " in QuasaRo.");
		    // The creation, read-back and metadata steps share one scope, which is completed only
		    // at the end. A failure in any step throws out without Complete, and the caller logs
		    // the file.
		    using (var scope = new CoreTransactionScope(TransactionScopeOption.Required, System.Data.IsolationLevel.ReadUncommitted))
		    {
		        var mediaItem = new DbMediaItem
		        {
		            VaultId = folderConfig.VaultId,
		            MediaVersion = new DbMediaVersion
		            {
		                Name = fileInfo.Name,
		                State = MediaItemStates.CreatedInCore,
		                Created = DateTime.Now,
		                CreatedBy = Thread.CurrentPrincipal.Identity.Name
		            }
		        };
		        _mediaService.Create(mediaItem);
		        Log.Debug(string.Format("MediaItem {0} created.", mediaItem.MediaItemId));

		        var contentType = _mediaContentService.LookupContentType(fileInfo.Extension);
		        // The stored path is relative to the folder; FolderStorage joins it back to the
		        // folder path when the content is read.
		        var storageData = new StorageData {RelativePath = relevantFilePath};
		        var reference = new DbMediaContentReference
		        {
		            VersionId = mediaItem.MediaVersion.Id,
		            ContentType = contentType,
		            DateModified = fileInfo.LastWriteTime,
		            MediaStorageTypeId = _folderStorageTypeId,
		            MediaStorageId = folderConfig.Id,
		            MediaStorageValue = storageData.ToJson(),
		            MediaFormatId = _originalFormatId,
		            Name = fileInfo.Name
		        };
                    _mediaContentService.Create(reference);
                    Log.Debug("DbMediaContentReference created: " + reference.MediaContentReferenceId);

                    // Load reference since it will be stale afterwards
                    reference = _mediaContentService.GetDbMediaContentReference(reference.MediaContentReferenceId);
                    // Reads the new file back through FolderStorage as a stream, so its metadata
                    // can be extracted.
                    var mediaContent = _folderStorage.ReadMediaContent(reference, MediaContentRequestParameters.Stream);

                    _metadataService.AnalyzeAndSaveMetadata(mediaItem.MediaVersion, mediaContent);
                    _metadataService.EnsureMediaInformationInOriginalMediaContentReference(reference, (CorePublishInfo)null);

                    Log.Debug("OriginalContentReference updated:" + reference.MediaInformation);
		        // MetadataAnalyzed is added only after both metadata calls have returned.
		        _mediaVersionService.AddState(mediaItem.MediaVersion.Id, MediaItemStates.MetadataAnalyzed);
		        Log.Debug(string.Format("Metadata for item {0}({1}) analyzed", mediaItem.MediaItemId, mediaItem.MediaVersion.Id));

				    scope.Complete();
			    }
			}
	}
}
