/*
 * Runs PrintQueueTask over label jobs. Each test stores a label definition in netEtikett through
 * Label and a job in netDruckauftraege through Job, runs the task, then reads the printer folder,
 * the mailbox or the remaining row. A job's data comes either from a gzipped DataSet or, when
 * Dataset is null, from the label's Datenquelle SQL with the job's ParameterValues and
 * MarkerValues applied. Each row prints as "Artikel: Nummer; Name" once per copy. A deleted row
 * marks success; a failed row keeps GestartetAm and a Fehlertext.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using zenlera.ASyncWorker.Addon.PrintQueue;
using zenlera.ASyncWorker.Shared;

namespace zenlera.ASyncWorker.Tests
{
  [Collection("Queue")]
  public class PrintQueueTests
  {
    private const string MDE = "zenlera.MDE.Server";
    private readonly QueueFixture db;

    public PrintQueueTests(QueueFixture _Fixture)
    {
      db = _Fixture;
      db.Reset();
    }

    /// <summary>
    /// Stores a label for Mandant 1 under Kategorie "Artikel", with fixed content bytes and
    /// ProjektTyp 1; the printer is kept as UTF-8 bytes, or null when none is given.
    /// </summary>
    private void Label(string _Addin, string _EtikettName, string _Datenquelle = null, string _Drucker = null)
    {
      db.Insert("netEtikett", ("AddIn", _Addin), ("Kategorie", "Artikel"), ("EtikettName", _EtikettName), ("Mandant", (short)1),
        ("Datenquelle", _Datenquelle), ("Etikett", Encoding.UTF8.GetBytes("Etikett")), ("Drucker", _Drucker == null ? null : Encoding.UTF8.GetBytes(_Drucker)), ("ProjektTyp", 1));
    }

    /// <summary>
    /// _Anzahl is the number of copies and _Dataset the compressed payload or null.
    /// </summary>
    private int Job(string _Addin, string _EtikettName, string _Drucker, short _Anzahl, byte[] _Dataset, params (string, object)[] _More)
    {
      return db.Insert("netDruckauftraege", new (string, object)[] { ("Addin", _Addin), ("Kategorie", "Artikel"), ("EtikettName", _EtikettName), ("Mandant", (short)1),
        ("Dataset", _Dataset), ("Anzahl", _Anzahl), ("Drucker", _Drucker), ("AngelegtAm", DateTime.Now), ("AngelegtVon", "Test") }.Concat(_More).ToArray());
    }

    [Fact]
    public void DataSetJobIsPrintedOnItsPrinter()
    {
      Label(MDE, "Regaletikett");
      int nr = Job(MDE, "Regaletikett", "Zebra1", 2, SharedTests.Compress(SharedTests.Artikel("Schraube", "Mutter")));
      new PrintQueueTask().ExecuteTask();
      string printed = File.ReadAllText(Path.Combine(QueueFixture.PrinterFolder("Zebra1"), "Regaletikett"));
      // Splitting on the line and subtracting one counts its occurrences: two copies of row 2 give
      // 2.
      Assert.Equal(2, printed.Split(new[] { "Artikel: 2; Mutter" }, StringSplitOptions.None).Length - 1);
      Assert.Contains("Artikel: 1; Schraube", printed);
      Assert.Null(db.Column("Auftragsnummer", nr));
    }

    [Fact]
    public void FilePrinterUsesTheLabelsPrinterAndTheJobFileName()
    {
      Label("zenlera.Etikettierung", "Palette", null, "Lagerdrucker");
      // With a FILE: target, output goes to the label's own printer with the target's file name,
      // not to a folder named after the job's printer.
      int nr = Job("zenlera.Etikettierung", "Palette", "FILE:C:\\Etiketten\\palette.prn", 1, SharedTests.Compress(SharedTests.Artikel("Palette")));
      new PrintQueueTask().ExecuteTask();
      Assert.Equal("Artikel: 1; Palette" + Environment.NewLine, File.ReadAllText(Path.Combine(QueueFixture.PrinterFolder("Lagerdrucker"), "palette.prn")));
      Assert.Null(db.Column("Auftragsnummer", nr));
    }

    [Fact]
    public void JobWithoutDataSetReadsTheLabelsDatenquelle()
    {
      Label(MDE, "Lagerplatz", "SELECT @Nummer AS Nummer, '#NAME#' AS Name");
      // @Nummer is bound as a parameter, and #NAME# is replaced in the SQL text, giving "Artikel:
      // 42; Regal A".
      int nr = Job(MDE, "Lagerplatz", "Zebra2", 1, null, ("ParameterValues", "{\"@Nummer\":42}"), ("MarkerValues", "{\"#NAME#\":\"Regal A\"}"));
      new PrintQueueTask().ExecuteTask();
      Assert.Equal("Artikel: 42; Regal A" + Environment.NewLine, File.ReadAllText(Path.Combine(QueueFixture.PrinterFolder("Zebra2"), "Lagerplatz")));
      Assert.Null(db.Column("Auftragsnummer", nr));
    }

    [Fact]
    public void EMailJobIsMailedWithTheDocument()
    {
      Label(MDE, "Lieferschein");
      // The printer "NUL" with EMailInfo sends the document by mail; these EMailInfo field names
      // differ from the OL queue's.
      int nr = Job(MDE, "Lieferschein", "NUL", 1, SharedTests.Compress(SharedTests.Artikel("Schraube")), ("EMailInfo",
        "{\"AbsenderName\":\"Lager\",\"AbsenderEMail\":\"lager@firma.test\",\"Empfaenger\":\"a@kunde.test;b@kunde.test\",\"CC\":\"c@kunde.test\",\"BCC\":\"d@firma.test\",\"Betreff\":\"Ihr Lieferschein\",\"Text\":\"Anbei\",\"TextHTML\":\"<p>Anbei</p>\",\"AlsKopie\":true}"));
      new PrintQueueTask().ExecuteTask();
      string mail = Assert.Single(db.Mails());
      Assert.Contains("To: a@kunde.test, b@kunde.test", mail);
      Assert.Contains("Cc: c@kunde.test", mail);
      Assert.Contains("Subject: Ihr Lieferschein", mail);
      Assert.Contains("From: \"Lager\" <lager@firma.test>", mail);
      // AlsKopie true adds the sender to the envelope recipients, between the CC and BCC
      // addresses.
      Assert.Contains("X-RcptTo: a@kunde.test, b@kunde.test, c@kunde.test, lager@firma.test, d@firma.test", mail);
      Assert.Contains("<p>Anbei</p>", mail);
      // No file name is given in EMailInfo, and the attachment is named export.pdf.
      Assert.Contains("name=export.pdf", mail);
      Assert.Equal("Artikel: 1; Schraube" + Environment.NewLine, QueueFixture.Attachment(mail));
      Assert.Null(db.Column("Auftragsnummer", nr));
    }

    [Fact]
    public void FailedJobsKeepTheirRowWithFehlertext()
    {
      Label(MDE, "Regaletikett");
      // Zero copies is rejected.
      int anzahl0 = Job(MDE, "Regaletikett", "Zebra1", 0, SharedTests.Compress(SharedTests.Artikel("Schraube")));
      // An unknown label without a Dataset has no data source.
      int ohneEtikett = Job(MDE, "Unbekannt", "Zebra1", 1, null);
      int mail = Job(MDE, "Regaletikett", "NUL", 1, SharedTests.Compress(SharedTests.Artikel("Schraube")), ("EMailInfo", "{\"AbsenderEMail\":\"lager@firma.test\",\"Empfaenger\":\"a@kunde.test\"}"));
      int fremd = Job("zenlera.Anderes", "Regaletikett", "Zebra1", 1, null);
      // An empty SMTPServer makes the mail job fail; finally restores the fixture's value.
      Settings.SMTPServer = "";
      try { new PrintQueueTask().ExecuteTask(); }
      finally { Settings.SMTPServer = "127.0.0.1"; }
      // Only started rows count, so a job that was never picked up yields null and fails the
      // Contains checks.
      string Fehlertext(int _Nr) => (string)db.Scalar("SELECT Fehlertext FROM netDruckauftraege WHERE Auftragsnummer=@Nr AND GestartetAm IS NOT NULL", ("Nr", _Nr));
      Assert.Contains("Ungültige Anzahl Ausfertigungen", Fehlertext(anzahl0));
      Assert.Contains("Datenquelle für Typ \"Artikel\" konnte nicht gefunden werden.", Fehlertext(ohneEtikett));
      Assert.Contains("Es wurde kein SMTP-Server angegeben", Fehlertext(mail));
      Assert.Equal(DBNull.Value, db.Column("GestartetAm", fremd));
      // No printer folder and no mail prove that none of the failing jobs produced output.
      Assert.False(Directory.Exists(QueueFixture.PrinterFolder("Zebra1")));
      Assert.Empty(db.Mails());
    }

    [Fact]
    public void UnreachableDatabaseFailsWithItsCause()
    {
      string connectionString = SqlConExt.ConnectionString;
      // A free port with a two-second connect timeout makes the connection fail quickly; finally
      // restores the shared string.
      SqlConExt.ConnectionString = $"Data Source=127.0.0.1,{QueueFixture.FreePort()};Initial Catalog=zenlera;User ID=sa;Password=zenlera;Connect Timeout=2";
      // The task wraps the SqlException in a CriticalException and keeps it as InnerException.
      try { Assert.IsType<SqlException>(Assert.Throws<CriticalException>(() => new PrintQueueTask().ExecuteTask()).InnerException); }
      finally { SqlConExt.ConnectionString = connectionString; }
    }

    [Fact]
    public void DesignSavesTheLabelBackIntoNetEtikett()
    {
      Label(MDE, "Neu", null, "Zebra1");
      // With _Design set, the label is saved back: its content becomes the label header plus the
      // column list, and printer and ProjektTyp keep their values.
      PrintModul.PrintDataSet(MDE, "Artikel", "Neu", null, SharedTests.Artikel("Schraube"), null, 0, 1, _Design: true);
      byte[] etikett = (byte[])db.Scalar("SELECT Etikett FROM netEtikett WHERE EtikettName='Neu'");
      Assert.Equal("Label" + Environment.NewLine + "Artikel: Nummer, Name" + Environment.NewLine, Encoding.UTF8.GetString(etikett));
      Assert.Equal("Zebra1", Encoding.UTF8.GetString((byte[])db.Scalar("SELECT Drucker FROM netEtikett WHERE EtikettName='Neu'")));
      Assert.Equal(1, db.Scalar("SELECT ProjektTyp FROM netEtikett WHERE EtikettName='Neu'"));
    }
  }
}
