/*
 * Writes messages to the Windows event log under one fixed source name, mapping each level to an
 * event entry type. Debug writes the same Information entries as Info, so the two cannot be told
 * apart in the log.
 */
namespace zenlera.ASyncWorker.Core
{
  public static class Log
  {
    public static void Info(string _Message)
    {
      System.Diagnostics.EventLog.WriteEntry("zenlera ASyncWorker", _Message, System.Diagnostics.EventLogEntryType.Information);
    }
    public static void Debug(string _Message)
    {
      System.Diagnostics.EventLog.WriteEntry("zenlera ASyncWorker", _Message, System.Diagnostics.EventLogEntryType.Information);
    }
    public static void Warn(string _Message)
    {
      System.Diagnostics.EventLog.WriteEntry("zenlera ASyncWorker", _Message, System.Diagnostics.EventLogEntryType.Warning);
    }
    public static void Error(string _Message)
    {
      System.Diagnostics.EventLog.WriteEntry("zenlera ASyncWorker", _Message, System.Diagnostics.EventLogEntryType.Error);
    }
    public static void Error(string _Message, System.Exception ex)
    {
      // A null exception still logs the message, followed after a blank line by a placeholder
      // text.
      Error(_Message + System.Environment.NewLine + System.Environment.NewLine + (ex != null ? ex.ToString() : "Keine gültige Exception"));
    }
  }
}
