/*
 * Contract for a named task run through ExecuteTask, with its own timer and exclusive and debug
 * flags.
 */
using System.Timers;

namespace zenlera.ASyncWorker.Shared
{
  public interface IASyncWorkerTask
  {
    string TaskName { get; }
    bool IsExclusive { get; }
    bool IsDebug { get; set; }
    Timer Timer { get; }
    void ExecuteTask();
  }
}
