/*
 * Runs a subclass's DoWork on a thread-pool thread and reports back through the synchronization
 * context captured when Run was called. On success OnCompleted runs. A failure is caught and goes
 * to the WorkerException event, or to the trace log when nobody listens. WorkerCompleted fires
 * after either, with the success flag and the result, which is default on failure.
 */
using System;
using System.Threading;

namespace PELDEBEX.Client.Framework.BaseWorker
{
  /// <summary>Does its work off the UI thread and reports back on the thread that started it.</summary>
  public abstract class AsyncWorker<TParam, TResult>
  {
    public delegate void WorkerExceptionDelegate(object sender, Exception ex);

    public delegate void WorkerCompletedDelegate(object sender, bool ifSuccessful, TResult ret);

    public event WorkerExceptionDelegate WorkerException;
    public event WorkerCompletedDelegate WorkerCompleted;

    public void Run(TParam param)
    {
      // Without a context, as off the UI thread, the plain context posts completion to the thread
      // pool.
      SynchronizationContext caller = SynchronizationContext.Current ?? new SynchronizationContext();
      ThreadPool.QueueUserWorkItem(state =>
      {
        TResult result = default(TResult);
        Exception error = null;
        try
        {
          result = DoWork(param);
        }
        catch (Exception ex)
        {
          error = ex;
        }
        caller.Post(s => Complete(result, error), null);
      });
    }

    protected abstract TResult DoWork(TParam param);

    protected virtual void OnCompleted(TResult result)
    {
    }

    private void Complete(TResult result, Exception error)
    {
      if (error == null)
        OnCompleted(result);
      else if (WorkerException != null)
        WorkerException(this, error);
      else
        Logger.Error("Background work failed. ", error);
      if (WorkerCompleted != null)
        WorkerCompleted(this, error == null, result);
    }
  }
}
