// Stand-in for the management server, which commands the fleet and is not in this repository.
// StartLocked runs one worker thread that reports the start as activating, then as done, and
// runs until Stop ends it.
using System;
using System.Threading;

namespace FleetServerCore
{
  public class ManagementServer
  {
    private readonly ManualResetEvent stopped = new ManualResetEvent(false);

    public event Action<ThreadWorkerClass, bool> StartEvent;

    public void StartLocked()
    {
      var caller = new ThreadWorkerClass();
      new Thread(() =>
      {
        StartEvent?.Invoke(caller, true);
        StartEvent?.Invoke(caller, false);
        stopped.WaitOne();
      }) { IsBackground = true }.Start();
    }

    public void Stop()
    {
      stopped.Set();
    }
  }

  public class ThreadWorkerClass
  {
    /// <summary>
    /// What stopped the worker's start, or null when it started.
    /// </summary>
    public Exception Exception { get; set; }
  }

  public class SQLException : Exception
  {
  }
}
