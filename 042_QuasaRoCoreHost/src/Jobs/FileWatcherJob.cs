/*
 * Moves uploaded media files from the upload folder into content storage, driven both by an hourly
 * timer and by MediaReadyForStorage events from CacheEventHub. Both triggers lead into
 * StartProcessingMedia. It starts at most one background thread running RunJob, or, if that thread
 * is still alive, sets the retry flag so the running loop makes one more pass. RunJob calls
 * ProcessPendingMedia over and over. That method fetches every original content reference not yet
 * assigned to a store, checks its file name and hands each file to StoreContentForAnalysedMedia.
 * StoreContentForAnalysedMedia stores the content and marks the media item InFileSystem inside one
 * transaction while holding a file lock, then deletes the uploaded file. Init must run before
 * Start, because Start uses the timer that Init creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Transactions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.Logging;
using QuasaRo.Common.Lib.Threading;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Exceptions;
using QuasaRo.Core.Common.Scheduler;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Common.Services;
using QuasaRo.Common.Services;
using QuasaRo.Common.Lib.Configuration;

namespace QuasaRo.Core.Host.Jobs
{

    /// <summary>
    /// Watches the upload folder for new files and processes them.
    /// </summary>
    public class FileWatcherJob : IScheduledJob, ICorePlugin
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FileWatcherJob));
        /// <summary>
        /// One hour (hours, minutes, seconds). Start fires the timer at once and then every hour,
        /// so pending files are also picked up when no MediaReadyForStorage event arrives.
        /// </summary>
        private static readonly TimeSpan TimerInterval = new TimeSpan(1, 0, 0);
        private Timer _timer;
        private IMediaService _mediaService;
        private IMediaContentService _mediaContentService;
        /// <summary>
        /// The single worker thread. Its check and replacement happen under
        /// _startProcessingMediaLock, so two triggers at once cannot both start a thread.
        /// </summary>
        private Thread _processingThread;
        /// <summary>
        /// Set by StartProcessingMedia when a trigger arrives during a run, and by RunJob after an
        /// incomplete or failed pass. It is read only through RetryProcessing.
        /// </summary>
        private bool _retryProcessing;
        /// <summary>
        /// Counts consecutive incomplete passes in RunJob and lengthens its wait. A new trigger and
        /// the start of every run reset it to 0.
        /// </summary>
        private int _noOfRetries;
        /// <summary>
        /// When this is false, Start calls Init itself with the stored _serviceFactory.
        /// </summary>
        private bool _initCompleted;
        public bool JobIsDisabled { get; set; }
        public bool UseLockFiles { get; set; }
        private readonly object _startProcessingMediaLock = new object();
        private IServiceFactory _serviceFactory;
        /// <summary>
        /// Reads true only while the job is active and either the flag is set or the retry cache
        /// still holds unexpired entries. Because of this, Stop ends the RunJob loop at its next
        /// check even when a retry was requested.
        /// </summary>
        internal bool RetryProcessing
        {
            get
            {
                return JobIsActive && (_retryProcessing || RetryCacheContainsValidEntires()); 
            }
            set
            {
                _retryProcessing = value;
            }
        }
        /// <summary>
        /// Maps keys to expiry times, and every read of RetryProcessing drops the expired ones. A
        /// stored file removes its entry by full file path. All access locks on the dictionary
        /// itself.
        /// </summary>
        readonly Dictionary<string, DateTime> _retryCache = new Dictionary<string, DateTime>();
        /// <summary>
        /// Set by Start and cleared by Stop. StartProcessingMedia checks it, RunJob checks it
        /// before each pass, and RetryProcessing checks it too.
        /// </summary>
        internal bool JobIsActive { get; set; }

        public FileWatcherJob()
        {
            // A job disabled by configuration still starts its timer and takes events, but RunJob
            // returns at once.
            JobIsDisabled = CoreConfigurationSection.Instance.GetAppSettingsAsBool("FileWatcherJob_Disabled");
            UseLockFiles = true;
        }

        #region ScheduledJob
        public void Init(IServiceFactory serviceFactory)
        {
            _serviceFactory = serviceFactory;
            _mediaService = serviceFactory.GetService<IMediaService>();
            _mediaContentService = serviceFactory.GetService<IMediaContentService>();
            // Created with no due time, so it stays idle until Start calls Change. Each tick runs
            // on a thread-pool thread and only asks for processing.
            _timer = new Timer(state =>
            {
                Log.Debug("Timer called");
                StartProcessingMedia();
            });
            _initCompleted = true;
        }

        public void Start()
        {
            if (!_initCompleted)
            {
                Init(_serviceFactory);
            }
            Log.Debug("FileWatcherJob started");
            JobIsActive = true;
            // Subscribing here and unsubscribing in Stop keeps MediaReadyForStorage events from
            // starting work while the job is stopped.
            CacheEventHub.Instance.Trigger += CacheEventHub_Trigger;
            // A due time of TimeSpan.Zero makes the first pass run right away, which picks up
            // files left in the upload folder while the job was stopped.
            _timer.Change(TimeSpan.Zero, TimerInterval);
        }

        public void Stop()
        {
            // A period of -1 disables the timer. Stop does not wait for the processing thread: a
            // running RunJob ends at its next JobIsActive check.
            _timer.Change(-1, -1);
            CacheEventHub.Instance.Trigger -= CacheEventHub_Trigger;
            JobIsActive = false;
            Log.Debug("FileWatcherJob stopped");
        }

		void CacheEventHub_Trigger(object sender, CacheEventArgs e)
		{
            // Other cache event types are ignored. e.Argument is only logged, because each pass
            // handles every pending reference anyway.
            if (e.EventType == CacheEventType.MediaReadyForStorage)
            {
                Log.Debug("MediaReadyForStorage " + e.Argument);
                StartProcessingMedia();
            }
		}
        #endregion

        private void RemoveEntryFromRetryCache(string key)
        {

            lock (_retryCache)
            {
                if (_retryCache.ContainsKey(key))
                {
                    _retryCache.Remove(key);
                }
            }
        }

        /// <summary>
        /// Removes invalid entries from the retry cache. Returns true if there are valid entries	
        /// </summary>
        /// <returns></returns>
        private bool RetryCacheContainsValidEntires()
        {
            lock (_retryCache)
            {
                var time = DateTime.Now;
                // An entry expires when its stored time is earlier than now. For example, an entry
                // for 10:00:05 is kept at 10:00:00 and removed at 10:00:06. The keys are copied
                // with ToList first, because a dictionary cannot be changed while its keys are
                // being enumerated.
                var remove = _retryCache.Keys.Where(key => _retryCache[key] < time).ToList();
                foreach (var s in remove)
                {
                    _retryCache.Remove(s);
                }
                Log.Debug("Retry cache contains " + _retryCache.Count + " item.");
                return _retryCache.Count > 0;
            }
        }

        /// <summary>
        /// Starts a thread to process media. If a thread is already running it'll let that one take care of the work. Some of the extra calls will not be needed	
        /// </summary>
        internal void StartProcessingMedia()
        {
            // Checked before the lock, so triggers that arrive after Stop do nothing.
            if (!JobIsActive) return;
            lock (_startProcessingMediaLock)
            {
                // A thread that has finished (IsAlive is false) is replaced by a new one. The lock
                // makes the check and the start a single step.
                if (_processingThread == null || !_processingThread.IsAlive)
                {
                    // The caller's principal is captured here and set on the worker, so RunJob
                    // runs with the same Thread.CurrentPrincipal as the code that triggered it.
                    IPrincipal principal = Thread.CurrentPrincipal;
                    _processingThread = ThreadUtil.StartThread(() =>
                                                                   {
                                                                       Thread.CurrentPrincipal = principal;
                                                                       RunJob();
                                                                   }, 
                                                                   exception => Log.Error("Error running job", exception));
                }
                else
                {
                    Log.Debug("Processing thread is still active. Signaling it to retry again.");
                    // The running loop reads this at the end of its pass and goes around again, so
                    // a file that arrived mid-pass is not missed. Resetting _noOfRetries gives
                    // that pass the shortest wait.
                    RetryProcessing = true;
                    _noOfRetries = 0;
                }
            }
        }

        /// <summary>
        /// Process the media files and stores content if new files are available
        /// </summary>
        internal virtual void RunJob()
        {
            if (JobIsDisabled)
            {
                Log.Debug("File Watcher job is disabled by configuration");
                return;
            }
            Log.Debug("Starting to process files");
            // Limits passes that throw. An exception asks for another pass only while this is
            // above 0, which allows four retries after consecutive exceptions. An incomplete pass
            // resets it to 4.
            int retriesLeft = 4;
            _noOfRetries = 0;
            do
            {
                if (RetryProcessing)
                {
                    Log.Debug("Wait one sec to see if we can process some more");
                    // The wait grows with failures. After the first exception retriesLeft is 3, so
                    // with _noOfRetries at 0 the wait is 5 - 3 = 2 s, then 3, 4 and 5 s. After
                    // incomplete passes retriesLeft is 4, so the wait is 1 + _noOfRetries seconds,
                    // for example 2 s after the first and 4 s after the third. Max keeps it at one
                    // second or more.
                    int amount = 5 - retriesLeft;
                    amount += _noOfRetries;  // increase wait time
                    amount = Math.Max(1, amount);
                    Thread.Sleep(amount * 1000);
                }
                // Cleared before the pass, so only a new trigger, an unexpired retry-cache entry
                // or this pass's own result can ask for another one.
                RetryProcessing = false;
                if (!JobIsActive) break;
                try
                {
                    // false means some file was not ready yet or was locked by another worker.
                    if (!ProcessPendingMedia())
                    {
                        Log.Debug("Processing was not completed, need to retry");
						RetryProcessing = true;
                        retriesLeft = 4;
                        _noOfRetries++;
					}

                }
                catch (Exception e)
                {
                    Log.Error("Error processing pending media", e);
                    // Post-decrement: with retriesLeft at 4 the comparison sees 4 and retries.
                    // Once it sees 0, the flag stays false and the loop ends, unless a trigger or
                    // the retry cache keeps it going.
                    if (retriesLeft-- > 0)
                    {
                        RetryProcessing = true;
                    }
                }
            } while (RetryProcessing);
            Log.Debug("All processing done, no more to do");
        }

        /// <summary>
        /// Proccesses the files
        /// </summary>
        /// <returns>true if all items are dealt with, false otherwise (e.g. if there was a media item that could not be processed)</returns>
        internal virtual bool ProcessPendingMedia()
        {
            Log.Debug("ProcessPendingMedia");
            // allOk marks items left for a later pass. someException marks items that threw. The
            // first makes RunJob retry with a growing wait; the second becomes an exception only
            // after all items were tried.
            bool allOk = true;

            // find all mediaItems whose availabiltyStates indicate that content needs to be stored in filestore
            var mediaReferences = _mediaContentService.GetOriginalMediaContentReferencesNotAssignedToStore();
            bool someException = false;
            Log.Debug(string.Format("Found {0} mediaContentRefs, not assigned to a store...", mediaReferences.Count));
            // Each reference is handled on its own: one that is skipped or fails never stops the
            // others.
            foreach (var mediaContentReference in mediaReferences)
            {
                try
                {
                    // Safety "check"
                    if (string.IsNullOrEmpty(mediaContentReference.MediaStorageValue))
                    {
                        LogWarningProcessingMedia(mediaContentReference, "MediaStorageValue is null or empty");
                        continue;
                    }

                    // We do not want media which contains invalid chars
                    if (Path.GetInvalidPathChars().Any(x => CoreConfigurationSection.Instance.UploadFolder.Contains(x)))
                    {
                        LogWarningProcessingMedia(mediaContentReference, string.Format("The path {0} contains invalid characters.", CoreConfigurationSection.Instance.UploadFolder));
                        continue;
                    }

                    // The invalid file-name characters include the directory separators, so
                    // Path.Combine below gets a single name with no folder parts.
                    if (Path.GetInvalidFileNameChars().Any(x => mediaContentReference.MediaStorageValue.Contains(x)))
                    {
                        LogWarningProcessingMedia(mediaContentReference, string.Format("The MediaStorageValue {0} contains invalid characters.", mediaContentReference.MediaStorageValue));
                        continue;
                    }


                    string fileName = Path.Combine(CoreConfigurationSection.Instance.UploadFolder, mediaContentReference.MediaStorageValue);
                    Log.Debug("Processing file " + fileName);

                    // Safety "check"
                    if (!File.Exists(fileName))
                    {
                        LogWarningProcessingMedia(mediaContentReference, string.Format("File {0} does not exist.", fileName));
                        // An upload file that is gone cannot be stored. Instead of retrying, the
                        // media item is deleted and deleted content is cleaned up.
                        _mediaService.DeleteMediaItem(mediaContentReference.MediaItemId);
                        _mediaContentService.CleanUpDeletedContent();
                        continue;
                    }

                    // false here (the item is not ValidFile yet, or the file is locked elsewhere)
                    // only marks the pass incomplete; the loop goes on to the next reference.
                    if (!StoreContentForAnalysedMedia(mediaContentReference, fileName))
                    {
                        allOk = false;
                    }

                }
                catch (Exception e)
                {
                    Log.Error("Error processing reference MediaItemId:" + mediaContentReference.MediaItemId + ", formatId:" + mediaContentReference.MediaFormatId, e);
                    // we continue in case something is wrong with one of the items
                    someException = true;
                }
            }
            // Thrown only after every reference was tried. RunJob catches it and counts it against
            // retriesLeft.
            if (someException)
			{
				throw new ProcessPendingMediaException("Failed to process all pending media exceptions");
			}
            return allOk;
	    }

        private static void LogWarningProcessingMedia(DbMediaContentReference r, string message)
        {
            // Format: item id:format id(reference id), followed by the reason.
            Log.Warn(string.Format("Incorrect content reference {0}:{1}({2}). {3}", r.MediaItemId, r.MediaFormatId, r.MediaContentReferenceId, message));
        }

        /// <summary>
        /// Handles the content for supplied media reference. Checks its state and state or the mediaItem to decide what it has to do
        /// </summary>
        /// <returns>true if all ok, false otherwise</returns>
        internal virtual bool StoreContentForAnalysedMedia(DbMediaContentReference reference, string filePath)
        {

            try
            {
                DbMediaItem item = _mediaService.GetMediaItem(reference.MediaItemId);
                Log.Debug("Checking item " + reference.MediaItemId + ". State " + item.MediaItemState);
                // MediaItemStates is a flag set. Without the ValidFile flag the item is not ready,
                // so the reference is left for a later pass.
                if (!((item.MediaItemState & MediaItemStates.ValidFile) == MediaItemStates.ValidFile))
                {
                    Log.Debug("File is not ready to be processed, need to retry that");
                    return false;
                }
                // first check that item has correct state. it means that metadata and thumb has been created and file is ok
                if ((item.MediaItemState & MediaItemStates.ValidFile) == MediaItemStates.ValidFile)
                {
                    bool fileStored = false;
                    //Closing the file before the file has been stored lead to a lot of data duplicates in our database. 
                    //That is why we use a using here.
                    using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required, new TransactionOptions { IsolationLevel = IsolationLevel.ReadUncommitted }))
                    {
                        // The constructor sets UseLockFiles to true, so the file path is passed
                        // unless a caller clears the property.
                        string fileLocation = UseLockFiles ? filePath : null;
                        using (var fileLock = new FileLock(fileLocation))
                        {
                            if (!fileLock.Success)
                            {
                                // not able to get an exclusive lock since another thread is proccesing this file, return
                                return false;
                            }

                            // we should take care of the file
                            if ((item.MediaItemState & MediaItemStates.InFileSystem) != MediaItemStates.InFileSystem)
                            {
                                // Opened read-only and closed before the state is updated.
                                // StoreContent reads the content through this stream.
                                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                                {
                                    var content = new StreamedBinaryMediaContent(reference, fileStream);
                                    _mediaContentService.StoreContent(reference, content);
                                }

                                // add entry that file is in filesystem
                                try
                                {
                                    item.MediaItemState |= MediaItemStates.InFileSystem;
                                    _mediaService.UpdateMediaItem(item);
                                }
                                catch (DatabaseConcurrencyException)
                                {
                                    Log.Debug("Concurrency exception when updating state in FileWatcherJob, retrying");
                                    // the media item could have been updated in a metadata job if that is active. retry the update with a new fetch
                                    DbMediaItem latestItem = _mediaService.GetMediaItem(item.MediaItemId);
                                    latestItem.MediaItemState |= MediaItemStates.InFileSystem;
                                    _mediaService.UpdateMediaItem(latestItem);
                                }


                                fileStored = true;
                            }
                        }
                        // Complete runs only after the content is stored and the state is updated,
                        // so both commit together. An exception, or the early return on a failed
                        // lock, leaves the scope without Complete, and both roll back.
                        transactionScope.Complete();
                    }

                    if (fileStored)
                    {
                        // delete the file from the upload folder
                        try
                        {
                            // Files with the Temporary attribute stay where they are. Other files
                            // get Normal attributes first, so a read-only file can still be
                            // deleted.
                            if ((File.GetAttributes(filePath) & FileAttributes.Temporary) == FileAttributes.Temporary)
                            {
                                Log.Debug("Not removing file " + filePath + " since it is temporary - should be removed by storage plugin.");
                            }
                            else
                            {
                                File.SetAttributes(filePath, FileAttributes.Normal);
                                File.Delete(filePath);
                                Log.Debug("File stored and deleted");
                            }
                        }
                        catch (UnauthorizedAccessException e)
                        {
                            // A file that cannot be deleted is only logged. The content is already
                            // committed, so the item is not retried.
                            Log.Warn("Cannot remove file " + filePath + ", will continue anyway. " + e.Message, e);
                        }

                        // The retry-cache key is the full file path. When nothing was stored, any
                        // entry for it stays.
                        RemoveEntryFromRetryCache(filePath);
                    }
                }
                // Also true when InFileSystem was already set and nothing was stored, so such
                // references do not keep the pass incomplete.
                return true;
            }
            catch (Exception e)
            {
                Log.Error("Unable to StoreContentForAnalyzedMedia for ref " + reference.MediaContentReferenceId, e);
                // Rethrown after logging, so ProcessPendingMedia records the failure for this
                // reference and moves on.
                throw;
            }
        }
    }
}
