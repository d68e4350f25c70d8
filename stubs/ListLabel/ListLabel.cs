// Stand-in for combit List & Label, a report renderer that no registry serves: only the members that
// the PrintQueue add-in calls. Printing writes a plain text rendering of the data source to
// <temp>/printers/<printer>/<job file name>; Export writes it into the target stream and, when the
// e-mail options ask for it, sends it by SMTP; Design writes the project into the project stream.
// LicensingInfo is kept as given and checked nowhere.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace combit.Reporting
{
  public enum LlProject { Label = 1 }
  public enum LlDebug { LogToFile }
  public enum LlPrintMode { Normal }
  public enum LlAutoMasterMode { AsFields }
  public enum LlProjectParameter { CopyCount }
  public enum LlPrintOptionString { JobFilename }
  public enum LlExportTarget { Pdf }
  public enum LlExportOption
  {
    EmailUsePrintername, EmailUseTargetfile, EmailWindowOpenmode, EmailSendDirect, EmailMapiType, EmailTo, EmailCc, EmailBcc,
    EmailSubject, EmailSmtphostname, EmailSmtphostport, EmailSmtphostuser, EmailSmtphostpassword, EmailFrom, EmailPersonalname,
    EmailText, PdfConformance
  }

  public class ProjectParameter
  {
    public string Value { get; set; }
  }

  /// <summary>
  /// Project parameters by name; a parameter that is asked for the first time is created empty.
  /// </summary>
  public class ProjectParameterCollection
  {
    private readonly Dictionary<string, ProjectParameter> parameters = new Dictionary<string, ProjectParameter>();
    public ProjectParameter this[string _Name]
    {
      get
      {
        if (!parameters.TryGetValue(_Name, out ProjectParameter parameter))
          parameters[_Name] = parameter = new ProjectParameter();
        return parameter;
      }
    }
    public ProjectParameter this[LlProjectParameter _Parameter] => this[_Parameter.ToString()];
  }

  /// <summary>
  /// Export options by name; an LlExportOption is stored under its own name.
  /// </summary>
  public class ExportOptionCollection : Dictionary<string, string>
  {
    public void Add(LlExportOption _Option, string _Value) => this[_Option.ToString()] = _Value;
    public string Get(LlExportOption _Option) => TryGetValue(_Option.ToString(), out string value) ? value : null;
  }

  public class ExportConfiguration
  {
    public LlExportTarget Target { get; }
    public Stream TargetStream { get; }
    public bool ShowResult { get; set; }
    public ExportOptionCollection ExportOptions { get; } = new ExportOptionCollection();

    public ExportConfiguration(LlExportTarget _Target, Stream _TargetStream, Stream _Project, Stream _Printer)
    {
      Target = _Target;
      TargetStream = _TargetStream;
    }
  }

  public class ListLabelCore
  {
    public string JobFilename { get; private set; }
    public void LlPrintSetOptionString(LlPrintOptionString _Option, string _Value) => JobFilename = _Value;
  }

  public class ListLabel : IDisposable
  {
    public LlDebug Debug { get; set; }
    public string DebugLogFilePath { get; set; }
    public string LicensingInfo { get; set; }
    public bool AutoShowPrintOptions { get; set; }
    public bool AutoShowSelectFile { get; set; }
    public LlPrintMode AutoDestination { get; set; }
    public LlAutoMasterMode AutoMasterMode { get; set; }
    public LlProject AutoProjectType { get; set; }
    public Stream AutoProjectStream { get; set; }
    public object DataSource { get; set; }
    public string DataMember { get; set; }
    public ProjectParameterCollection ProjectParameters { get; } = new ProjectParameterCollection();
    public ListLabelCore Core { get; } = new ListLabelCore();
    public event EventHandler DefinePrintOptions;

    /// <summary>
    /// Prints with the printer stored in the printer stream (its text), else on "default".
    /// </summary>
    public void Print(LlProject _ProjectType, Stream _Project, Stream _Printer)
    {
      Print(_Printer == null ? null : new StreamReader(_Printer).ReadToEnd());
    }

    public void Print(string _Printer)
    {
      DefinePrintOptions?.Invoke(this, EventArgs.Empty);
      string folder = Path.Combine(Path.GetTempPath(), "printers", string.IsNullOrWhiteSpace(_Printer) ? "default" : _Printer.Trim());
      Directory.CreateDirectory(folder);
      int copies = int.TryParse(ProjectParameters[LlProjectParameter.CopyCount].Value, out int count) ? count : 1;
      File.WriteAllText(Path.Combine(folder, Core.JobFilename ?? "document"), string.Concat(Enumerable.Repeat(Render(), copies)));
    }

    public void Export(ExportConfiguration _Configuration)
    {
      byte[] document = Encoding.UTF8.GetBytes(Render());
      _Configuration.TargetStream.Write(document, 0, document.Length);
      ExportOptionCollection options = _Configuration.ExportOptions;
      if (options.Get(LlExportOption.EmailSendDirect) != "1" || options.Get(LlExportOption.EmailMapiType) != "SMTP") return;
      using (var mail = new MailMessage())
      using (var smtp = new SmtpClient(options.Get(LlExportOption.EmailSmtphostname), int.Parse(options.Get(LlExportOption.EmailSmtphostport))))
      {
        mail.From = new MailAddress(options.Get(LlExportOption.EmailFrom), options.Get(LlExportOption.EmailPersonalname));
        AddAddresses(mail.To, options.Get(LlExportOption.EmailTo)?.Replace("<SMTP:", "").Replace(">", ""));
        AddAddresses(mail.CC, options.Get(LlExportOption.EmailCc));
        AddAddresses(mail.Bcc, options.Get(LlExportOption.EmailBcc));
        mail.Subject = options.Get(LlExportOption.EmailSubject);
        mail.Body = options.Get(LlExportOption.EmailText) ?? "";
        if (options.TryGetValue("Export.Mail.Body:text/html", out string html) && !string.IsNullOrEmpty(html))
          mail.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(html, null, "text/html"));
        mail.Attachments.Add(new Attachment(new MemoryStream(document), "export.pdf", "application/pdf"));
        if (!string.IsNullOrEmpty(options.Get(LlExportOption.EmailSmtphostuser)))
          smtp.Credentials = new NetworkCredential(options.Get(LlExportOption.EmailSmtphostuser), options.Get(LlExportOption.EmailSmtphostpassword));
        smtp.Send(mail);
      }
    }

    /// <summary>
    /// The designer window is not rebuilt: the project is written as its type and the data
    /// source's tables with their fields.
    /// </summary>
    public void Design(LlProject _ProjectType, Stream _Project, Stream _Printer)
    {
      var project = new StringBuilder().AppendLine(_ProjectType.ToString());
      foreach (DataTable table in ((DataSet)DataSource).Tables)
        project.AppendLine(table.TableName + ": " + string.Join(", ", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
      byte[] bytes = Encoding.UTF8.GetBytes(project.ToString());
      _Project.SetLength(0);
      _Project.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// One line a row: of the DataMember table, else of every table.
    /// </summary>
    private string Render()
    {
      var dataSet = (DataSet)DataSource;
      IEnumerable<DataTable> tables = string.IsNullOrEmpty(DataMember) ? dataSet.Tables.Cast<DataTable>() : new[] { dataSet.Tables[DataMember] };
      var text = new StringBuilder();
      foreach (DataTable table in tables)
        foreach (DataRow row in table.Rows)
          text.AppendLine(table.TableName + ": " + string.Join("; ", row.ItemArray));
      return text.ToString();
    }

    private static void AddAddresses(MailAddressCollection _Collection, string _Addresses)
    {
      foreach (string address in (_Addresses ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        _Collection.Add(address.Trim());
    }

    public void Dispose() { }
  }
}
