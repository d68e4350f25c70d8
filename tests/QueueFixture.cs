/*
 * Sets up one shared environment for the "Queue" test collection: a SQL server process loaded with
 * the netDruckauftraege schema, a Python SMTP server that writes each received mail as a file
 * below MailDir, and the static SqlConExt and Settings values the tasks read. xUnit creates the
 * fixture once for the collection and disposes it afterwards, which kills the started processes
 * and deletes the database file and the mailbox. Tests call Reset first, then use Insert, Column,
 * Scalar and Execute, each opening its own connection per call.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using zenlera.ASyncWorker.Shared;

namespace zenlera.ASyncWorker.Tests
{
  /// <summary>
  /// Binds the name "Queue" to QueueFixture, so classes marked [Collection("Queue")] share one
  /// instance.
  /// </summary>
  [CollectionDefinition("Queue")]
  public class QueueCollection : ICollectionFixture<QueueFixture> { }

  /// <summary>
  /// Starts the SQL Server stand-in (with the schema) and an SMTP server on loopback once for all
  /// queue tests, and sets SqlConExt and Settings as the service does.
  /// </summary>
  public class QueueFixture : IDisposable
  {
    public static readonly string Root = FindRoot();
    /// <summary>
    /// A Guid keeps each run's mailbox apart from the others.
    /// </summary>
    public string MailDir { get; } = Path.Combine(Path.GetTempPath(), "zenlera-mails-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Delivered mails land in the mailbox's "new" subfolder, which Reset and Mails work on.
    /// </summary>
    private string NewMails => Path.Combine(MailDir, "new");
    public int SmtpPort { get; } = FreePort();
    /// <summary>
    /// The database file passed to the SQL process; Dispose deletes it.
    /// </summary>
    private readonly string dbFile = Path.GetTempFileName();
    private readonly List<Process> processes = new List<Process>();

    public QueueFixture()
    {
      int sqlPort = FreePort();
      // The SQL process gets its port, the database file and the schema script to load.
      Process sql = Start("dotnet", $"\"{Path.Combine(Root, "stubs/SqlServer/bin/Debug/net10.0/SqlServerStub.dll")}\" {sqlPort} \"{dbFile}\" \"{Path.Combine(Root, "zenlera.ASyncWorker.Shared/sql/netDruckauftraege.sql")}\"");
      // Startup waits for the first output line to mention "listening"; a null line, meaning the
      // output ended, also fails the check.
      if (sql.StandardOutput.ReadLine()?.Contains("listening") != true)
        throw new Exception("SQL Server stand-in did not start");
      // The SMTP server gives no ready line, so WaitForPort polls its port instead.
      Start("/usr/bin/python3", $"-m aiosmtpd -n -l 127.0.0.1:{SmtpPort} -c aiosmtpd.handlers.Mailbox \"{MailDir}\"");
      WaitForPort(SmtpPort);
      SqlConExt.ConnectionString = $"Data Source=127.0.0.1,{sqlPort};Initial Catalog=zenlera;User ID=sa;Password=zenlera";
      Settings.MandantId = 1;
      Settings.SMTPServer = "127.0.0.1";
      Settings.SMTPPort = SmtpPort;
      // The Office Line stand-in opens the database that the OL add-in's DBName names in this program's config file
      Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
      // The test program's config must already contain an "OfficeLine" connection string,
      // otherwise this line throws; it is overwritten so the OL session opens the same database.
      config.ConnectionStrings.ConnectionStrings["OfficeLine"].ConnectionString = SqlConExt.ConnectionString;
      config.Save();
    }

    /// <summary>
    /// Empties both tables, the printer folders and the mailbox.
    /// </summary>
    public void Reset()
    {
      Execute("DELETE FROM netDruckauftraege");
      Execute("DELETE FROM netEtikett");
      // PrinterFolder("") is the root of all printer folders.
      if (Directory.Exists(PrinterFolder(""))) Directory.Delete(PrinterFolder(""), true);
      if (Directory.Exists(NewMails)) foreach (string mail in Directory.GetFiles(NewMails)) File.Delete(mail);
    }

    public static string PrinterFolder(string _Printer) => Path.Combine(Path.GetTempPath(), "printers", _Printer);

    /// <summary>
    /// Gives an empty array until the first mail creates the folder.
    /// </summary>
    public string[] Mails() => Directory.Exists(NewMails) ? Directory.GetFiles(NewMails).Select(File.ReadAllText).ToArray() : new string[0];

    /// <summary>
    /// The decoded text of a mail's base64 part, the attached document
    /// </summary>
    public static string Attachment(string _Mail) => Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Match(_Mail, @"base64\n(?:.+\n)*\n([A-Za-z0-9+/=\n]+)").Groups[1].Value));

    /// <summary>
    /// A parameterised INSERT of the given column values; gives the new Auftragsnummer for jobs.
    /// </summary>
    public int Insert(string _Table, params (string Column, object Value)[] _Values)
    {
      // Column names become the parameter names as well, so each value is bound to @Column.
      Execute($"INSERT INTO {_Table} ({string.Join(", ", _Values.Select(v => v.Column))}) VALUES ({string.Join(", ", _Values.Select(v => "@" + v.Column))})", _Values);
      // The highest Auftragsnummer is taken as the row just inserted; other tables give 0.
      return _Table == "netDruckauftraege" ? Convert.ToInt32(Scalar("SELECT MAX(Auftragsnummer) FROM netDruckauftraege")) : 0;
    }

    /// <summary>
    /// A column of one job, null when the job's row is gone
    /// </summary>
    public object Column(string _Column, int _Auftragsnummer) => Scalar($"SELECT {_Column} FROM netDruckauftraege WHERE Auftragsnummer=@Nr", ("Nr", _Auftragsnummer));

    public object Scalar(string _Sql, params (string Column, object Value)[] _Parameters)
    {
      using (SqlConnection con = new SqlConExt())
        return Command(con, _Sql, _Parameters).ExecuteScalar();
    }

    public void Execute(string _Sql, params (string Column, object Value)[] _Parameters)
    {
      using (SqlConnection con = new SqlConExt())
        Command(con, _Sql, _Parameters).ExecuteNonQuery();
    }

    private static SqlCommand Command(SqlConnection _Con, string _Sql, (string Column, object Value)[] _Parameters)
    {
      var cmd = new SqlCommand(_Sql, _Con);
      // AddWithValue with a null value would leave the parameter unsent, so null is passed as
      // DBNull.Value.
      foreach (var p in _Parameters) cmd.Parameters.AddWithValue("@" + p.Column, p.Value ?? DBNull.Value);
      return cmd;
    }

    private Process Start(string _File, string _Arguments)
    {
      // Standard output is redirected so the constructor can read the SQL process's ready line.
      var process = Process.Start(new ProcessStartInfo(_File, _Arguments) { UseShellExecute = false, RedirectStandardOutput = true });
      processes.Add(process);
      return process;
    }

    private static void WaitForPort(int _Port)
    {
      // Up to 100 tries 100 ms apart, about ten seconds in all.
      for (int i = 0; i < 100; i++)
      {
        try { using (new TcpClient("127.0.0.1", _Port)) return; }
        catch (SocketException) { Thread.Sleep(100); }
      }
      throw new Exception($"Nothing listens on port {_Port}");
    }

    public static int FreePort()
    {
      // Port 0 lets the OS pick a free port, which is read back and released at once.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    private static string FindRoot()
    {
      string dir = Path.GetDirectoryName(typeof(QueueFixture).Assembly.Location);
      while (!File.Exists(Path.Combine(dir, "zenlera.ASyncWorker.slnx"))) dir = Path.GetDirectoryName(dir);
      return dir;
    }

    public void Dispose()
    {
      foreach (Process process in processes)
      {
        // A process may already have exited, so a failing Kill is ignored.
        try { process.Kill(); } catch { }
      }
      File.Delete(dbFile);
      if (Directory.Exists(MailDir)) Directory.Delete(MailDir, true);
    }
  }
}
