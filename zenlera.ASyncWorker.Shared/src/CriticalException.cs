using System;

namespace zenlera.ASyncWorker.Shared
{
  /// <summary>
  /// Eine CriticalException darf IMMER zum Abbruch der Task führen bzw. für eine Fehlermeldung sorgen.
  /// </summary>
  public class CriticalException : Exception
  {
    public CriticalException(string _Message)
      : base(_Message)
    {
    }
    /// <summary>
    /// Takes over the inner exception's message, so logs show the original text.
    /// </summary>
    public CriticalException(Exception _ex)
      : base(_ex.Message, _ex)
    {
    }
  }
}
