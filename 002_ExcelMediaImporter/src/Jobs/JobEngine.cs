/*
 * Runs one IJob at a time on a BackgroundWorker through the shared Instance. It raises JobStarting
 * before the job and JobCompleted afterwards, logging how long the job took. Run calls Prepare on
 * the calling thread and Start on the worker. Errors from Start are logged, not rethrown, so the
 * completion handlers still run.
 */
using System;
using System.ComponentModel;
using QuasaRo.Import.Core.Models;
using log4net;
using System.Diagnostics;
using System.Runtime;

namespace ExcelMediaImporter.Jobs
{
  public class JobEngine
  {
    private readonly Stopwatch _stopwatch = new Stopwatch();
    private static readonly ILog Log = LogManager.GetLogger(typeof(JobEngine));
    public static JobEngine Instance = new JobEngine();

    private BackgroundWorker _worker;
    public void Run(IJob job, Action onCompleteAction = null)
    {
      try
      {
        // Only one job may run at once; this refusal is logged by the outer catch, which still
        // raises JobCompleted.
        if (_worker != null && _worker.IsBusy)
          throw new ApplicationException("Cannot start job when another job is already processing");

        _worker = new BackgroundWorker();
        _worker.DoWork += (sender, args) =>
        {
          try
          {
            job.Start();
          }
          catch (Exception ex)
          {
            SystemTrayModel.InformUser("");
            Log.Error("Error running job " + job.GetType().Name + ".\n" + ex.GetMessageTree(), ex);
          }
        };
        _worker.RunWorkerCompleted += (sender, args) =>
        {
          // Runs after DoWork ends, whether Start returned or threw, because DoWork catches
          // everything itself.
          OnJobCompleted();
          onCompleteAction?.Invoke();
        };

        // JobStarting is raised before Prepare, so a job that Prepare cancels still gets a
        // matching JobCompleted; onCompleteAction is not invoked on that path.
        OnJobStarting();
        if (!job.Prepare())
        {
          Log.Warn("Job canceled by user");
          OnJobCompleted();
          return;
        }
        _worker.RunWorkerAsync();
      }
      catch (Exception ex)
      {
        Log.Error("Error starting job " + job.GetType().Name + ".\n" + ex.GetMessageTree(), ex);
        // A failure to start raises JobCompleted but does not invoke onCompleteAction.
        OnJobCompleted();
      }
    }
    public event EventHandler<EventArgs> JobStarting;
    
    protected void OnJobStarting()
    {
      // Restart resets any earlier time, so the elapsed time covers only this job.
      _stopwatch.Restart();
      Log.Debug("Job started");
      JobStarting?.Invoke(this, EventArgs.Empty);
    }
    public event EventHandler<EventArgs> JobCompleted;

    protected void OnJobCompleted()
    {
      _stopwatch.Stop();
      Log.Debug("Job completed, took " + _stopwatch.Elapsed.TotalSeconds + " s");
      JobCompleted?.Invoke(this, EventArgs.Empty);
    }
  }
}
