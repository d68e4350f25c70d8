/*
 * Runs the OL print queue against the shared fixture's database, mailbox and printer folders. Each
 * test inserts rows into netDruckauftraege through Job, then runs OLPrintQueueTask or a PrintModul
 * directly, and finally checks what was printed or mailed and what is left of each row. Printed
 * output is read back as text files from per-printer temp folders. A finished job's row is
 * deleted, so Column returning null marks success, while a failed job keeps its row with a
 * Fehlertext. The constructor resets the fixture, so every test starts from empty tables, folders
 * and mailbox.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Engine;
using Xunit;
using zenlera.ASyncWorker.Addon.OLPrintQueue;
using zenlera.ASyncWorker.Shared;

namespace zenlera.ASyncWorker.Tests
{
  /// <summary>
  /// Membership in the "Queue" collection gives this class the one shared QueueFixture, and xUnit
  /// runs it one test at a time with PrintQueueTests, so their resets and static Settings changes
  /// cannot interleave.
  /// </summary>
  [Collection("Queue")]
  public class OLPrintQueueTests
  {
    /// <summary>
    /// The Addin value the OL task picks up; rows with another Addin are left untouched, as
    /// JobIsPrintedThroughTheReportViewer checks.
    /// </summary>
    private const string OL = "Sage.Reporting";
    private readonly QueueFixture db;

    public OLPrintQueueTests(QueueFixture _Fixture)
    {
      db = _Fixture;
      // xUnit builds a new instance per test, so this reset runs before every single test.
      db.Reset();
    }

    /// <summary>
    /// Inserts one job with fixed Kategorie "ABF", two copies and the current time as AngelegtAm;
    /// _More appends extra columns such as GestartetAm, Fehlertext or EMailInfo, and the result is
    /// the new Auftragsnummer.
    /// </summary>
    private int Job(string _EtikettName, string _Drucker, short _Mandant = 1, string _Addin = OL, params (string, object)[] _More)
    {
      return db.Insert("netDruckauftraege", new (string, object)[] { ("Addin", _Addin), ("Kategorie", "ABF"), ("EtikettName", _EtikettName),
        ("Mandant", _Mandant), ("Anzahl", (short)2), ("Drucker", _Drucker), ("AngelegtAm", DateTime.Now) }.Concat(_More).ToArray());
    }

    /// <summary>
    /// Mandant 1 of the Office Line database, as the OL add-in opens it
    /// </summary>
    private static Mandant Mandant1() => ApplicationEngine.CreateSession("OfficeLine", Sagede.OfficeLine.Shared.ApplicationToken.AddOn, null, new Sagede.Core.Tools.NamePasswordCredential("zenlera", "")).CreateMandant(1);

    /// <summary>
    /// All queued jobs, read through the add-in's own reader
    /// </summary>
    private static List<OLDruckauftrag> Auftraege(Mandant _Mandant)
    {
      // Reads through the add-in's own row mapping, so derived properties such as Erfassungsart
      // and ApplicationId come out as the add-in computes them.
      using (var reader = new SqlListOLReader<OLDruckauftrag>(_Mandant))
      {
        // Ordering by Auftragsnummer keeps the list in insertion order, which jobs[0]/jobs[1] and
        // the expected table in ErfassungsartAndApplicationIdFollowTheJob rely on.
        reader.Command.CommandText = "SELECT * FROM netDruckauftraege ORDER BY Auftragsnummer";
        return reader.GetList();
      }
    }

    [Fact]
    public void StartResetsTheStartedJobsOfItsMandant()
    {
      int unterbrochen = Job("RPTVKRechnung", "Kyocera", 1, OL, ("GestartetAm", DateTime.Now));
      int fehler = Job("RPTVKRechnung", "Kyocera", 1, OL, ("GestartetAm", DateTime.Now), ("Fehlertext", "Fehler"));
      int andererMandant = Job("RPTVKRechnung", "Kyocera", 2, OL, ("GestartetAm", DateTime.Now));
      // Only constructing the task is needed: it clears GestartetAm for rows of Mandant 1 that
      // were started but carry no Fehlertext, while failed rows and other Mandants keep theirs.
      new OLPrintQueueTask();
      Assert.Equal(DBNull.Value, db.Column("GestartetAm", unterbrochen));
      Assert.NotEqual(DBNull.Value, db.Column("GestartetAm", fehler));
      Assert.NotEqual(DBNull.Value, db.Column("GestartetAm", andererMandant));
    }

    [Fact]
    public void JobIsPrintedThroughTheReportViewer()
    {
      // ParameterValues holds typed entries; each one shows up in the printed file as name=value,
      // e.g. BelegNr=4711.
      int nr = Job("RPTVKRechnung", "Kyocera", 1, OL, ("ParameterValues", "{\"$Copies\":{\"typ\":2,\"val\":\"1\"},\"BelegNr\":{\"typ\":5,\"val\":\"4711\"}}"));
      int andererMandant = Job("RPTVKRechnung", "Kyocera", 2);
      int anderesAddin = Job("RPTVKRechnung", "Kyocera", 1, "zenlera.MDE.Server");
      new OLPrintQueueTask().ExecuteTask();
      string printed = File.ReadAllText(Path.Combine(QueueFixture.PrinterFolder("Kyocera"), "RPTVKRechnung.txt"));
      // The output opens with the report name, then the job's number, then the job's printer as
      // $StandardPrinter.
      Assert.StartsWith("RPTVKRechnung" + Environment.NewLine + $"netAuftragsnummer={nr}" + Environment.NewLine + "$StandardPrinter=Kyocera", printed);
      // Besides the job's own parameters, the print also carries Variante, rpCountry and
      // Erfassungsart values that the task adds.
      foreach (string line in new[] { "$Copies=1", "Variante=RPTVKRechnung", "rpCountry=0", "Erfassungsart=4000", "BelegNr=4711" })
        Assert.Contains(line + Environment.NewLine, printed);
      // The job number must be passed once only, not once more among the parameters.
      Assert.Single(Regex.Matches(printed, "netAuftragsnummer=").Cast<Match>());
      Assert.Null(db.Column("Auftragsnummer", nr));
      // Jobs for Mandant 2 and for another Addin are never started, so their GestartetAm stays
      // empty.
      Assert.Equal(DBNull.Value, db.Column("GestartetAm", andererMandant));
      Assert.Equal(DBNull.Value, db.Column("GestartetAm", anderesAddin));
    }

    [Fact]
    public void AssemblyResolveLeavesOtherAssembliesToTheRuntime()
    {
      // Returning null tells the runtime that this handler does not resolve the assembly, so
      // normal probing continues.
      Assert.Null(OLPrintQueueTask.AssemblyResolve(null, new ResolveEventArgs("Newtonsoft.Json, Version=13.0.0.0, Culture=neutral, PublicKeyToken=30ad4fe6b2a6aeed")));
    }

    [Fact]
    public void TimedOutReportReleasesNeitherTheNextJobNorPrintingCompleted()
    {
      // The first report prints into a FIFO, so it waits until the test reads it
      string fifo = Path.Combine(Path.GetTempPath(), "zenlera-" + Guid.NewGuid().ToString("N"));
      // A FIFO blocks its writer until a reader opens it, so the first report cannot finish on its
      // own.
      Process.Start("mkfifo", fifo).WaitForExit();
      // The printer is given as the FIFO's file URI, so the report writes straight into it.
      Job("RPTVKRechnung", new Uri(fifo).AbsoluteUri);
      Job("RPTVKLieferschein", "Kyocera");
      Mandant mandant = Mandant1();
      List<OLDruckauftrag> jobs = Auftraege(mandant);
      // PrintModul is driven directly here, with the Mandant session and a command from its main
      // connection, to control the timeout per call.
      using (var modul = new PrintModul(mandant, mandant.MainDevice.GenericConnection.CreateCommand(default(GenericCommandType), "", false)))
      {
        // The 200 passed here is the wait that runs out while the report still blocks on the FIFO,
        // so Print throws.
        Assert.Throws<Exception>(() => modul.Print(jobs[0], 200));
        // PrintingCompleted is read right after the timeout and asserted true at the end.
        bool completed = modul.PrintingCompleted;
        // Reading the FIFO releases the blocked writer, and the sleep gives that first report time
        // to finish before the next job.
        File.ReadAllText(fifo);
        Thread.Sleep(200);
        // The second job uses the default wait and must still reach its printer folder.
        modul.Print(jobs[1]);
        Assert.True(completed);
        Assert.True(File.Exists(Path.Combine(QueueFixture.PrinterFolder("Kyocera"), "RPTVKLieferschein.txt")));
      }
      File.Delete(fifo);
    }

    [Fact]
    public void EMailJobsAreMailedWithTheirDocument()
    {
      // No printer and an EMailInfo means the job is mailed; To holds two addresses separated by
      // ';'.
      int rechnung = Job("RPTVKRechnung", null, 1, OL, ("EMailInfo", "{\"Sender\":\"druck@firma.test\",\"From\":\"buchhaltung@firma.test\",\"To\":\"a@kunde.test;b@kunde.test\",\"CC\":\"c@kunde.test\",\"Bcc\":\"d@firma.test\",\"ReplyTo\":\"r@firma.test\",\"Subject\":\"Rechnung 4711\",\"BodyHTML\":\"<b>Anbei</b>\",\"DocumentName\":\"Rechnung.pdf\"}"));
      int mahnung = Job("RPTFIBUMAMahnung", "FILE:C:\\Belege\\Mahnung-1.pdf", 1, OL, ("EMailInfo", "{\"From\":\"buchhaltung@firma.test\",\"To\":\"a@kunde.test\",\"Subject\":\"Mahnung\",\"DocumentName\":\"Mahnung.pdf\"}"));
      new OLPrintQueueTask().ExecuteTask();
      string[] mails = db.Mails();
      string mail = mails.Single(m => m.Contains("Subject: Rechnung 4711"));
      // X-RcptTo lists the envelope recipients, so it shows the Bcc address, which never appears
      // as a header.
      foreach (string header in new[] { "Sender: druck@firma.test", "From: buchhaltung@firma.test", "To: a@kunde.test, b@kunde.test", "Cc: c@kunde.test", "Reply-To: r@firma.test", "X-RcptTo: a@kunde.test, b@kunde.test, c@kunde.test, d@firma.test", "<b>Anbei</b>", "name=Rechnung.pdf" })
        Assert.Contains(header, mail);
      // The attachment is the rendered report itself, starting like a printed one.
      Assert.StartsWith("RPTVKRechnung" + Environment.NewLine + $"netAuftragsnummer={rechnung}" + Environment.NewLine, QueueFixture.Attachment(mail));
      Assert.Contains("name=Mahnung.pdf", mails.Single(m => m.Contains("Subject: Mahnung")));
      // The temporary PDFs, named after the job number or after the FILE: target's file name, must
      // be gone after mailing.
      Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), $"{rechnung}.pdf")));
      Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "Mahnung-1.pdf")));
      Assert.Null(db.Column("Auftragsnummer", rechnung));
      Assert.Null(db.Column("Auftragsnummer", mahnung));
    }

    [Fact]
    public void FailedJobsKeepTheirRowWithFehlertext()
    {
      // A job without EtikettName fails with "Kein Bericht angegeben".
      int ohneBericht = Job(null, "Kyocera");
      // An existing Fehlertext is kept, and the new entry is appended after it.
      int ohneServer = Job("RPTVKRechnung", null, 1, OL, ("EMailInfo", "{\"From\":\"buchhaltung@firma.test\",\"To\":\"a@kunde.test\"}"), ("Fehlertext", "alt\r\n"));
      int smtpPort = Settings.SMTPPort;
      // Pointing SMTPPort at a port nobody listens on makes sending fail; finally restores it for
      // the rest of the collection.
      Settings.SMTPPort = QueueFixture.FreePort();
      try { new OLPrintQueueTask().ExecuteTask(); }
      finally { Settings.SMTPPort = smtpPort; }
      // Each entry starts with a timestamp such as "05.03.2024 14:07:09:123: ".
      const string Zeit = @"\d\d\.\d\d\.\d{4} \d\d:\d\d:\d\d:\d{3}: ";
      Assert.Matches("^" + Zeit + "System.InvalidOperationException: Kein Bericht angegeben(.|\n)*\r\n$", (string)db.Column("Fehlertext", ohneBericht));
      // The old text "alt\r\n" stays in front, followed by the timestamp and the SmtpException.
      Assert.Matches("^alt\r\n" + Zeit + "System.Net.Mail.SmtpException(.|\n)*\r\n$", (string)db.Column("Fehlertext", ohneServer));
      // The temporary PDF is removed even when mailing fails.
      Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), $"{ohneServer}.pdf")));
    }

    [Fact]
    public void ErfassungsartAndApplicationIdFollowTheJob()
    {
      // Erfassungsart follows the EtikettName prefix regardless of case (rptek gives Einkauf), and
      // ApplicationId is the trimmed Kategorie with only its first letter capitalised (" rewe "
      // gives "Rewe"); "Etikett" gives Unbekannt and a null ApplicationId.
      var erwartet = new (string EtikettName, string Kategorie, OLDruckauftrag.Erfassungstypen Erfassungsart, string ApplicationId)[]
      {
        ("RPTVKRechnung", "ABF", OLDruckauftrag.Erfassungstypen.Verkauf, "Abf"),
        ("rptekBestellung", " rewe ", OLDruckauftrag.Erfassungstypen.Einkauf, "Rewe"),
        ("RPTFIBUMAMahnung", "REWE", OLDruckauftrag.Erfassungstypen.Mahnung, "Rewe"),
        ("RPTFIBUSASaldo", "ABF", OLDruckauftrag.Erfassungstypen.Saldenbestaetigung, "Abf"),
        ("RPTZVKZAAvis", "ABF", OLDruckauftrag.Erfassungstypen.Zahlungsavis, "Abf"),
        ("RPTZVKLAAvis", "ABF", OLDruckauftrag.Erfassungstypen.Lastschriftavis, "Abf"),
        ("Etikett", "Lager", OLDruckauftrag.Erfassungstypen.Unbekannt, null),
      };
      // Only the columns these properties depend on are filled; printer and copies stay empty.
      foreach (var job in erwartet)
        db.Insert("netDruckauftraege", ("Addin", OL), ("Kategorie", job.Kategorie), ("EtikettName", job.EtikettName), ("Mandant", (short)1));
      var gelesen = Auftraege(Mandant1()).Select(a => (a.EtikettName, a.Erfassungsart, a.ApplicationId));
      Assert.Equal(erwartet.Select(e => (e.EtikettName, e.Erfassungsart, e.ApplicationId)), gelesen);
    }
  }
}
