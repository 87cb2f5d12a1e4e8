using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin.Builder;
using QuasaRo.Abstractions;
using QuasaRo.Common;
using QuasaRo.Core.Common.Scheduler;
using QuasaRo.Core.Jobs;
using QuasaRo.Core.Lib;
using QuasaRo.Core.Scheduler.Hangfire;
using QuasaRo.Tests.DataAccess;
using Xunit;

namespace QuasaRo.Tests.Scheduler
{
    /// <summary>
    /// The Hangfire engine on the SQL Server stand-in (the database the data-access tests bring up): Hangfire prepares its
    /// own schema there, runs jobs on its background server and takes its distributed locks there. In that collection, as
    /// Hangfire's storage and the container are process-wide.
    /// </summary>
    [Collection("DataAccess")]
    public sealed class HangfireSchedulerTests : IDisposable
    {
        readonly HangfireScheduledJobEngine _engine = new HangfireScheduledJobEngine();

        public HangfireSchedulerTests(DataAccessFixture db)
        {
            _engine.StartUp(new AppBuilder());
        }

        public void Dispose() => _engine.ShutDown();

        /// <summary>A job of the test's own, as the ScheduledJobs table names one; it reports the job state it ran in.</summary>
        public sealed class ProbeJob : IScheduledJob2
        {
            public static readonly BlockingCollection<string> Runs = new BlockingCollection<string>();

            public void Run(ICancellationToken cancellationToken) => Runs.Add(Context<ScheduledJobState>.CurrentInstanceOrDefault()?.JobId);

            public void Dispose() { }
        }

        static ScheduledJob Probe(int? interval) => new ScheduledJob
        {
            ScheduledJobId = 1, Name = "Probe", Type = typeof(ProbeJob).FullName + ", " + typeof(ProbeJob).Assembly.GetName().Name, Interval = interval
        };

        [Fact]
        public void JobWithIntervalZeroRunsOnceInItsJobState()
        {
            _engine.SetJobs(new[] { Probe(0) });
            Assert.True(ProbeJob.Runs.TryTake(out var jobId, TimeSpan.FromSeconds(60)));
            Assert.Equal("ProbeJob", jobId);
        }

        [Fact]
        public void RecurringJobRunsWhenTriggeredByItsId()
        {
            _engine.AddOrUpdateJob(Probe(24 * 60));
            _engine.TriggerJob("ProbeJob");
            Assert.True(ProbeJob.Runs.TryTake(out _, TimeSpan.FromSeconds(60)));
        }

        [Fact]
        public void DistributedLockIsRefusedToASecondTaker()
        {
            var locks = new HangfireDistributedLockFactory();
            using (locks.AcquireLock("SchedulerTest", TimeSpan.FromSeconds(1)))
            {
                var second = Task.Run(() => locks.AcquireLock("SchedulerTest", TimeSpan.FromSeconds(1)));
                var ex = Assert.Throws<AggregateException>(() => second.Wait());
                Assert.IsType<DistributedLockTimeoutException>(ex.InnerException);
            }
            Task.Run(() => locks.AcquireLock("SchedulerTest", TimeSpan.FromSeconds(1)).Dispose()).Wait();
        }
    }
}
