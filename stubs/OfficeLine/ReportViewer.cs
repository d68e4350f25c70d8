// Stand-in for the Sage Office Line report viewer (a renderer, not rebuilt) and its named parameters.
// PrintReport() prints on a pool thread: a text document of the report name and the loaded parameters,
// $Copies times, to $StandardPrinter (a file URI: that file; else <temp>/printers/<printer>/), then
// raises OnPrintComplete; a report without a name raises OnError.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Sagede.Shared.RealTimeData.Common;

namespace Sagede.Shared.RealTimeData.Common
{
  public static class Enumerations
  {
    public enum DataTypeSimple { Undefined, Boolean, Integer, Decimal, Date, String, DateTime, Time, Duration }
  }

  public class NamedParameter
  {
    public string Name { get; set; }
    public Enumerations.DataTypeSimple DataType { get; set; }
    public string Value { get; set; }
    public string KeyValue => Name;

    public NamedParameter() { }

    public NamedParameter(string _Name, string _Value, Enumerations.DataTypeSimple _DataType)
    {
      Name = _Name;
      Value = _Value;
      DataType = _DataType;
    }
  }

  public class NamedParameters : List<NamedParameter>
  {
    public NamedParameter TryGetItem(string _Key) => this.FirstOrDefault(p => p.KeyValue == _Key);
  }

  public class EventArgs<T> : EventArgs
  {
    public T Value { get; }

    public EventArgs(T _Value)
    {
      Value = _Value;
    }
  }
}

namespace Sagede.Shared.ReportViewerControl
{
  public class ReportViewerViewModel : IDisposable
  {
    private NamedParameters parameters = new NamedParameters();
    public string ReportName { get; set; }
    public bool WaitForPrintCommand { get; set; }
    public bool IsInline { get; set; }
    public event EventHandler OnPrintComplete;
    public event EventHandler<EventArgs<Exception>> OnError;
    public event EventHandler<EventArgs<string>> OnSendEmail;

    /// <summary>
    /// Loads the report with its parameters; prints at once unless WaitForPrintCommand is set.
    /// </summary>
    public void PrintReport(string _Endpoint, string _User, string _Password, string _ApplicationId, string _ReportName,
      NamedParameters _Parameters, string _Language, bool _Inline, bool _Silent, string _Filter)
    {
      ReportName = _ReportName;
      parameters = _Parameters ?? new NamedParameters();
      if (!WaitForPrintCommand) PrintReport();
    }

    public void PrintReport()
    {
      ThreadPool.QueueUserWorkItem(_ =>
      {
        try
        {
          if (string.IsNullOrWhiteSpace(ReportName)) throw new InvalidOperationException("Kein Bericht angegeben");
          string document = ReportName + Environment.NewLine + string.Concat(parameters.Select(p => $"{p.Name}={p.Value}{Environment.NewLine}"));
          string text = string.Concat(Enumerable.Repeat(document, int.Parse(GetParameterValue("$Copies") ?? "1")));
          string printer = GetParameterValue("$StandardPrinter");
          if (printer != null && printer.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            File.WriteAllText(new Uri(printer).LocalPath, text);
          else
          {
            string folder = Path.Combine(Path.GetTempPath(), "printers", string.IsNullOrWhiteSpace(printer) ? "default" : printer);
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, ReportName + ".txt"), text);
          }
        }
        catch (Exception ex)
        {
          OnError?.Invoke(this, new EventArgs<Exception>(ex));
          return;
        }
        OnPrintComplete?.Invoke(this, EventArgs.Empty);
      });
    }

    public string GetParameterValue(string _Name) => parameters.TryGetItem(_Name)?.Value;

    public void Dispose() { }
  }
}
