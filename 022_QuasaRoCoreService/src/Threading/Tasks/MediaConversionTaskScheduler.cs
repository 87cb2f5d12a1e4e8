/*
 * Runs queued tasks on thread-pool threads while capping how many of them run at once, with the
 * cap read from configuration. QueueTask appends each task to a shared list and starts a new pool
 * work item only while fewer than the cap are active. Each work item loops, taking tasks from the
 * front of the list until it finds the list empty, and then gives up its slot. The list doubles as
 * the lock that guards both the queue and the running count. A thread-static flag marks the worker
 * threads, so only they may run tasks inline.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Configuration;

namespace QuasaRo.Core.Service.Threading.Tasks
{
    public class MediaConversionTaskScheduler : TaskScheduler
    {
        #region Private fields

        /// <summary>
        /// Pending tasks in first-in, first-out order; also the monitor object for every change to
        /// the queue and to _delegatesRunning.
        /// </summary>
        private readonly LinkedList<Task> _tasks = new LinkedList<Task>();
        private static readonly ILog Log = LogManager.GetLogger(typeof(MediaConversionTaskScheduler));
        /// <summary>
        /// Per-thread flag set only inside a worker loop, so TryExecuteTaskInline can tell whether
        /// it was called from one of this scheduler's own threads.
        /// </summary>
        [ThreadStatic] private static bool _currentThreadIsProcessingItems;

        #endregion

        public MediaConversionTaskScheduler()
        {
        }

        #region Public properties

        public int DelegatesRunning { get { return _delegatesRunning; } }
        public int TasksInQueue { get { return _tasks.Count; } }

        /// <summary>
        /// Read from configuration on every access, so each QueueTask call compares against the
        /// current setting.
        /// </summary>
        public override int MaximumConcurrencyLevel
        {
            get { return CoreConfigurationSection.Instance.MaxConversionConcurrency; }
        }

        #endregion

        /// <summary>
        /// Appends queue length, active worker count and the cap to each verbose log message.
        /// </summary>
        private void LogStatus(string message)
        {
            Log.Verbose($"{message} {{tasksInQueue:{TasksInQueue}, delegatesRunning:{DelegatesRunning}, maxRunning:{MaximumConcurrencyLevel}}}");
        }

        #region TaskScheduler implementation methods

        protected override void QueueTask(Task task)
        {
            LogStatus("Queue task");
            lock (_tasks)
            {
                _tasks.AddLast(task);
                // With a cap of 2 and two workers active, a third task is only appended here; one
                // of the running loops picks it up when it reaches the task.
                if (_delegatesRunning < MaximumConcurrencyLevel)
                {
                    // The slot is reserved under the lock before the work item is queued, so
                    // concurrent QueueTask calls see it as taken.
                    ++_delegatesRunning;
                    LogStatus("Trying to start tasks");
                    ThreadPool.UnsafeQueueUserWorkItem(_ =>
                    {
                        _currentThreadIsProcessingItems = true;
                        try
                        {
                            // Drains the shared list one task at a time until it is empty, so one
                            // work item can run many tasks in a row.
                            while (true)
                            {
                                LogStatus("Get next task in queue");
                                Task item;
                                lock (_tasks)
                                {

                                    if (_tasks.Count == 0)
                                    {
                                        // The empty check, the decrement and the exit share one
                                        // locked section, so a task queued just afterwards sees
                                        // the freed slot and starts a new worker.
                                        --_delegatesRunning;
                                        break;
                                    }
                                    item = _tasks.First.Value;
                                    _tasks.RemoveFirst();
                                }
                                LogStatus("Trying to execute task");
                                base.TryExecuteTask(item);
                            }
                        }
                        finally { _currentThreadIsProcessingItems = false; }
                    }, null);
                    LogStatus("Task started");
                }
                else
                {
                    LogStatus("Max current invokers are already running");
                }
            }
        }

        /// <summary>
        /// Inlining is allowed only on this scheduler's worker threads, so inline runs still count
        /// against the concurrency cap.
        /// </summary>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            LogStatus("TryExecuteTaskInline");
            if (!_currentThreadIsProcessingItems)
            {
                LogStatus("CurrentThread is not a proccessing task skip execute");
                return false;
            }
            
            if (taskWasPreviouslyQueued)
            {
                LogStatus("Task was previously queued");
                // TryDequeue is not overridden in this class, so the TaskScheduler default
                // applies, and it returns false; a previously queued task is then left for a
                // worker loop to run.
                if (TryDequeue(task))
                {
                    var result = TryExecuteTask(task);
                    LogStatus("Task was dequeued and executed with result " + result);
                    return result;
                }
                LogStatus("Task was NOT dequeued, result: false");
                return false;
            }

            var result2 = TryExecuteTask(task);
            LogStatus("Task was executed with result: " + result2);
            return result2;
        }

        /// <summary>
        /// Takes the lock without waiting and throws NotSupportedException if another thread holds
        /// it, instead of blocking.
        /// </summary>
        protected override IEnumerable<Task> GetScheduledTasks()
        {
            LogStatus("GetScheduledTasks");
            var lockTaken = false;
            try
            {
                Monitor.TryEnter(_tasks, ref lockTaken);
                if (lockTaken)
                {
                    return _tasks;
                }
                throw new NotSupportedException();
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_tasks);
                }
            }
        }

        #endregion

        /// <summary>
        /// Number of active worker loops; changed only while the _tasks lock is held.
        /// </summary>
        private int _delegatesRunning;
    }
}
