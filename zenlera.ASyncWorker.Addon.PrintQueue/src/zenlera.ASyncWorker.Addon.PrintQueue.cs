/*
 * Turns queued print jobs in the netDruckauftraege table into printed, designed or e-mailed List &
 * Label documents. PrintQueueTask.ExecuteTask first collects the unstarted jobs for each
 * configured addin name. It then stamps each job as started, adds the SMTP settings to e-mail jobs
 * and hands the job to PrintModul. A job that finishes is deleted, and a job that fails keeps its
 * row with the exception text. PrintModul loads the label template and printer settings through
 * DBLayer from netEtikett, which is keyed by addin, category, label name and tenant; when a job
 * carries no DataSet, DBLayer builds one by running the SQL stored in that label's Datenquelle
 * column.
 */
using zenlera.ASyncWorker.Shared;
using zenlera.ASyncWorker.Shared.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Newtonsoft.Json;
using combit.Reporting;
using System.Timers;

namespace zenlera.ASyncWorker.Addon.PrintQueue {
    /// <summary>
    /// DBLayerklasse für diverse DB - Zugriffe
    /// </summary>
    public class DBLayer {
        /// <summary>
        /// Etikettdatenquelle ermitteln
        /// </summary>
        /// <param name="_AddIn">Addin (freier Name für Addins)</param>
        /// <param name="_Kategorie">Kategorie (freier Name für Addins)</param>
        /// <param name="_EtikettName">Etikettname</param>
        /// <param name="_ParameterValues">Parameter für SQL-Statement aus Etiketttabelle [DataSource]</param>
        /// <param name="_MarkerValues">Marker für Designausgabe aus Etiketttabelle [DataSource]</param>
        /// <returns></returns>
        public static DataSet GetDataSetFromDatenquelle(string _AddIn, string _Kategorie, string _EtikettName, Dictionary<string, object> _ParameterValues, Dictionary<string, string> _MarkerValues, short _MandantId) {
            // Holds the SQL text read from the Datenquelle column and stays null until a matching
            // netEtikett row is read.
            string cmdStr = null;
            // Created up front, so the method returns either this instance or throws, and never
            // returns null; PrintDataSet's null check therefore never stops a PrintDataSource
            // call.
            DataSet result = new DataSet();
            using (SqlConnection conn = new SqlConExt()) {
                // Datenquelle ermitteln
                using (SqlCommand queryCmd = new SqlCommand("", conn)) {
                    // Uses the same four key columns as GetLabelAndPrinter, so the data source and
                    // the template come from the same netEtikett row, with TOP(1) taking the first
                    // match.
                    queryCmd.CommandText = "SELECT TOP(1) Datenquelle FROM netEtikett WHERE AddIn=@AddIn AND Kategorie=@Kategorie AND EtikettName=@EtikettName AND Mandant=@Mandant";
                    queryCmd.Parameters.Add("@AddIn", SqlDbType.VarChar).SetValue(_AddIn);
                    queryCmd.Parameters.Add("@Kategorie", SqlDbType.VarChar).SetValue(_Kategorie);
                    queryCmd.Parameters.Add("@EtikettName", SqlDbType.VarChar).SetValue(_EtikettName);
                    queryCmd.Parameters.Add("@Mandant", SqlDbType.SmallInt).SetValue(_MandantId);
                    using (SqlDataReader rdr = queryCmd.ExecuteReader()) {
                        // A missing row throws, but a row whose Datenquelle is null or blank is
                        // accepted and handled by the early return below.
                        if (rdr.Read()) cmdStr = rdr.GetString("Datenquelle");
                        else throw new Exception($"Datenquelle für Typ \"{_Kategorie}\" konnte nicht gefunden werden.");
                    }
                }
                // A label without data source SQL yields an empty DataSet with no tables; printing
                // still goes ahead with that empty source.
                if (string.IsNullOrWhiteSpace(cmdStr)) return result;
                // The stored SQL runs on the same connection that was used for the lookup.
                using (SqlCommand cmd = new SqlCommand(cmdStr, conn)) {
                    // Parameter außer Binary in SQL ersetzen
                    if (_ParameterValues != null) {
                        // Keys are used exactly as given as parameter names, so they must match
                        // the placeholders written in the stored SQL.
                        foreach (string key in _ParameterValues.Keys) {
                            // A null value is mapped to DBNull.Value because a parameter whose
                            // Value is null is treated by SqlClient as not supplied, and the query
                            // would fail.
                            if (_ParameterValues[key] == null) cmd.Parameters.AddWithValue(key, DBNull.Value);
                            else cmd.Parameters.AddWithValue(key, _ParameterValues[key]);
                        }
                    }
                    // Marker
                    if (_MarkerValues != null) {
                        foreach (string key in _MarkerValues.Keys) {
                            // Markers are plain text substitutions into the SQL, applied in
                            // dictionary order, e.g. key "#Lager#" with value "3" turns "WHERE
                            // Lager=#Lager#" into "WHERE Lager=3"; a later key can also match text
                            // inserted by an earlier one.
                            cmd.CommandText = cmd.CommandText.Replace(key, _MarkerValues[key]);
                        }
                    }
                    using (SqlDataAdapter adapter = new SqlDataAdapter(cmd)) {
                        // The first result set becomes a table named after the category and
                        // further result sets get numbered names, e.g. "Lieferschein",
                        // "Lieferschein1"; Fill adds no relations between them.
                        adapter.Fill(result, _Kategorie);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Etikett und Drucker-Einstellungen ermitteln
        /// </summary>
        /// <param name="_Label">Stream auf Etikettvorlage</param>
        /// <param name="_Printer">Stream auf Druckereinstellungen</param>
        /// <param name="_ProjectType">Listenprojekttype. (Abhängig Design vom Quellcode vom Enum LlProject)</param>
        /// <param name="_Addin">Addin (freier Name für Addins)</param>
        /// <param name="_Kategorie">Kategorie (freier Name für Addins)</param>
        /// <param name="_EtikettName">Etikettname</param>
        /// <param name="_MandantId">Mandant ID</param>
        public static bool GetLabelAndPrinter(ref MemoryStream _Label, ref MemoryStream _Printer, ref LlProject _ProjectType, string _Addin, string _Kategorie, string _EtikettName, short _MandantId) {
            // Reports a missing label by returning false rather than throwing; PrintDataSet turns
            // false into its own exception.
            using (SqlConnection conn = new SqlConExt()) {
                // Datenquelle ermitteln
                using (SqlCommand queryCmd = new SqlCommand("", conn)) {
                    queryCmd.CommandText = "SELECT TOP(1) Etikett, Drucker, ProjektTyp FROM netEtikett WHERE AddIn=@AddIn AND Kategorie=@Kategorie AND EtikettName=@EtikettName AND Mandant=@Mandant";
                    queryCmd.Parameters.Add("@AddIn", SqlDbType.VarChar).SetValue(_Addin);
                    queryCmd.Parameters.Add("@Kategorie", SqlDbType.VarChar).SetValue(_Kategorie);
                    queryCmd.Parameters.Add("@EtikettName", SqlDbType.VarChar).SetValue(_EtikettName);
                    queryCmd.Parameters.Add("@Mandant", SqlDbType.SmallInt).SetValue(_MandantId);
                    using (SqlDataReader rdr = queryCmd.ExecuteReader()) {
                        byte[] etikett, drucker;
                        if (rdr.Read()) {
                            etikett = rdr.GetBytes("Etikett");
                            drucker = rdr.GetBytes("Drucker");
                            // A NULL ProjektTyp falls back to LlProject.Label, so such a row is
                            // opened as a label project.
                            _ProjectType = (LlProject)(rdr.GetInt32("ProjektTyp") ?? (int)LlProject.Label);
                        } else return false;
                        // The streams are created only after a row was found, so on a true return
                        // both are non-null, and each is empty when its column is NULL; the caller
                        // owns them and must dispose them.
                        _Label = new MemoryStream();
                        if (etikett != null) _Label.Write(etikett, 0, etikett.Length);
                        // Rewinds after writing so List & Label reads the template from its first
                        // byte.
                        _Label.Seek(0, SeekOrigin.Begin);
                        _Printer = new MemoryStream();
                        if (drucker != null) _Printer.Write(drucker, 0, drucker.Length);
                        _Printer.Seek(0, SeekOrigin.Begin);
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Etikett und Drucker-Einstellungen speichern
        /// </summary>
        /// <param name="_Etikett">Stream auf Etikettvorlage</param>
        /// <param name="_Drucker">Stream auf Druckereinstellungen</param>
        /// <param name="_ProjectType">Listenprojekttype. (Abhängig Design vom Quellcode vom Enum LlProject)</param>
        /// <param name="_Addin">Addin (freier Name für Addins)</param>
        /// <param name="_Kategorie">Kategorie (freier Name für Addins)</param>
        /// <param name="_EtikettName">Etikettname</param>
        /// <param name="_MandantId">Mandant ID</param>
        public static void SaveLabelAndPrinter(MemoryStream _Etikett, MemoryStream _Drucker, LlProject _ProjectType, string _Addin, string _Kategorie, string _EtikettName, short _MandantId) {
            // Only updates an existing row: if no netEtikett row matches the key, zero rows change
            // and nothing is inserted or reported.
            using (SqlConnection conn = new SqlConExt()) {
                _Etikett.Seek(0, SeekOrigin.Begin);
                _Drucker.Seek(0, SeekOrigin.Begin);
                using (SqlCommand queryCmd = new SqlCommand("", conn)) {
                    queryCmd.CommandText = "UPDATE netEtikett SET Etikett=@Etikett, Drucker=@Drucker, ProjektTyp=@ProjektTyp WHERE AddIn=@AddIn AND Kategorie=@Kategorie AND EtikettName=@EtikettName AND Mandant=@Mandant";
                    queryCmd.Parameters.Add("@AddIn", SqlDbType.VarChar).SetValue(_Addin);
                    queryCmd.Parameters.Add("@Kategorie", SqlDbType.VarChar).SetValue(_Kategorie);
                    queryCmd.Parameters.Add("@EtikettName", SqlDbType.VarChar).SetValue(_EtikettName);
                    queryCmd.Parameters.Add("@Mandant", SqlDbType.SmallInt).SetValue(_MandantId);
                    // ToArray copies the whole stream contents, regardless of the current
                    // position.
                    queryCmd.Parameters.Add("@Etikett", SqlDbType.Binary).SetValue(_Etikett.ToArray());
                    queryCmd.Parameters.Add("@Drucker", SqlDbType.Binary).SetValue(_Drucker.ToArray());
                    queryCmd.Parameters.Add("@ProjektTyp", SqlDbType.Int).SetValue(_ProjectType);
                    queryCmd.ExecuteNonQuery();
                }
            }
        }
    }

#pragma warning disable CA1062 // Externe eingehende Parameter validieren.
    /// <summary>
    /// Druckaufträge
    /// </summary>
    public class Druckauftrag {
        /// <summary>
        /// Auftragsnummer
        /// </summary>
        public int? Auftragsnummer { get; }
        /// <summary>
        /// Addin des Auftrags
        /// </summary>
        public string Addin { get; }
        /// <summary>
        /// Kategorie des Auftrags
        /// </summary>
        public string Kategorie { get; }
        /// <summary>
        /// Etikettname des Auftrags
        /// </summary>
        public string EtikettName { get; }
        /// <summary>
        /// MandantId des Auftrags
        /// </summary>
        public short Mandant { get; }
        /// <summary>
        /// Tabellendaten des Auftrags
        /// </summary>
        public DataSet DataSet { get; }
        /// <summary>
        /// Sql-Parameter für die Datenquelle des Auftrags
        /// </summary>
        public Dictionary<string, object> ParameterValues { get; }
        /// <summary>
        /// Marker für den Listenausdruck die Datenquelle des Auftrags
        /// </summary>
        public Dictionary<string, string> MarkerValues { get; }
        /// <summary>
        /// Mailinformationen für Email-Versand des Auftrags
        /// </summary>
        public EMailInfo EMailInfo { get; }
        /// <summary>
        /// Anzahl
        /// </summary>
        public short Anzahl { get; }
        /// <summary>
        /// Drucker
        /// </summary>
        public string Drucker { get; }
        /// <summary>
        /// default Konstruktor
        /// </summary>
        public Druckauftrag() {
        }
        /// <summary>
        /// Druckauftrag aus Datenreader erzeugen
        /// </summary>
        /// <param name="_Reader"></param>
        public Druckauftrag(SqlDataReader _Reader) {
            // Reads one netDruckauftraege row by column name, so these names must stay in step
            // with the SELECT in getDruckauftraege.
            Auftragsnummer = _Reader.GetInt32("Auftragsnummer");
            Addin = _Reader.GetString("Addin");
            Kategorie = _Reader.GetString("Kategorie");
            EtikettName = _Reader.GetString("EtikettName");
            // Mandant must be non-null, because .Value on an empty nullable throws
            // InvalidOperationException.
            Mandant = _Reader.GetInt16("Mandant").Value;
            // ExecuteTask treats a null DataSet as the signal to build the data from the label's
            // Datenquelle SQL instead.
            DataSet = _Reader.GetBytes("Dataset").ToDataSetFromCompByteArray();
            ParameterValues = _Reader.GetString("ParameterValues").ToParameterValuesFromJSON();
            MarkerValues = _Reader.GetString("MarkerValues").ToMarkerValuesFromJSON();
            // A blank EMailInfo column gives null here, which makes the job a print job rather
            // than a mail job.
            EMailInfo = _Reader.GetString("EMailInfo").ToEMailInfoFromJSON();
            // A NULL Anzahl becomes 0, which PrintDataSet rejects as an invalid copy count outside
            // design mode.
            Anzahl = _Reader.GetInt16("Anzahl") ?? 0;
            Drucker = _Reader.GetString("Drucker");
        }
    }

    /// <summary>
    /// Beinhaltet die Informationen welche für den E-Mail Versand via combit List & Label nötig sind
    /// </summary>
    public class EMailInfo {
        /// <summary>
        /// Name des Absenders
        /// </summary>
        public string AbsenderName { get; set; }
        /// <summary>
        /// E-Mail-Adresse des Absenders
        /// </summary>
        public string AbsenderEMail { get; set; }
        /// <summary>
        /// E-Mail-Adresse(n) des Empfängers. Bei mehreren bitte mit Semikolon trennen (;)
        /// </summary>
        public string Empfaenger { get; set; }
        /// <summary>
        /// E-Mail-Adresse(n) für CC. Bei mehreren bitte mit Semikolon trennen (;)
        /// </summary>
        public string CC { get; set; }
        /// <summary>
        /// E-Mail-Adresse(n) für BCC. Bei mehreren bitte mit Semikolon trennen (;)
        /// </summary>
        public string BCC { get; set; }
        /// <summary>
        /// Betreffzeile
        /// </summary>
        public string Betreff { get; set; }
        /// <summary>
        /// Einfacher Email-Text
        /// </summary>
        public string Text { get; set; }
        /// <summary>
        /// Für Email-Text kann auch reines HTML verwendet werden
        /// </summary>
        public string TextHTML { get; set; }
        /// <summary>
        /// Als Kopie anheften (ja/nein). Kopien werden im BCC an den Absender versendet
        /// </summary>
        public bool AlsKopie { get; set; }
        /// <summary>
        /// Der hier definierte SMTP-Server wird verwendet
        /// </summary>
        [JsonIgnore]
        public string SMTPServer { get; set; }
        /// <summary>
        /// Port des Dienstes
        /// </summary>
        [JsonIgnore]
        public string SMTPPort { get; set; }
        /// <summary>
        /// Benutzername für SMTP-Server
        /// </summary>
        [JsonIgnore]
        public string SMTPUser { get; set; }
        /// <summary>
        /// Passwort für SMTP-Server
        /// </summary>
        [JsonIgnore]
        public string SMTPPassword { get; set; }
    }

    /// <summary>
    /// Beinhaltet alle Methoden, welche die erweiterten Methoden in diesem Namespace einschließen
    /// </summary>
    public static class ExtensionMethods {
        /// <summary>
        /// Umwandeln in MailInfo-Objekt
        /// </summary>
        /// <param name="_Str">String mit MailInfo-Objekt</param>
        /// <returns>Ergibt ein EMailInfo-Object</returns>
        public static EMailInfo ToEMailInfoFromJSON(this String _Str) {
            // Blank or whitespace input gives null instead of a deserialization error; callers
            // read null as "no e-mail".
            if (string.IsNullOrWhiteSpace(_Str)) return null;
            // The SMTP properties carry JsonIgnore, so they are never read from stored JSON and
            // are filled from Settings in ExecuteTask.
            return JsonConvert.DeserializeObject<EMailInfo>(_Str);
        }

        /// <summary>
        /// Does nothing when either list is null or there is nothing to add, so ExecuteTask can
        /// merge per-addin results without its own checks.
        /// </summary>
        public static void AddItems<T>(this List<T> _List, List<T> _NewItems) {
            if (_List == null || _NewItems == null || _NewItems.Count == 0) return;
            _List.AddRange(_NewItems);
        }
    }

    /// <summary>
    /// Druck-Modul für Datenquellen und DataSets
    /// </summary>
    public class PrintModul {
        /// <summary>
        /// Assigned to LicensingInfo on each ListLabel instance that PrintDataSet creates.
        /// </summary>
        private const string LLLicensingKey = "<LL-LICENSING-KEY>";

        /// <summary>
        /// Ein Dokument anhand einer Datenquelle drucken
        /// </summary>
        /// <param name="_Addin">Addin (freier Name für Addins)</param>
        /// <param name="_Kategorie">Kategorie (freier Name für Addins)</param>
        /// <param name="_EtikettName">Etikettname</param>
        /// <param name="_Drucker">Drucker (bei Email-Versand immer 'NUL')</param>
        /// <param name="_ParameterValues">Parameter für SQL-Statement aus Etiketttabelle [DataSource]</param>
        /// <param name="_MarkerValues">Marker für Designausgabe aus Etiketttabelle [DataSource]</param>
        /// <param name="_EmailInfo">Email-Informationen für Email-Versand</param>
        /// <param name="_Anzahl">Anzahl Etikettenkopien (Labelanzahl)</param>
        /// <param name="_MandantId">Mandant</param>
        public static void PrintDataSource(string _Addin, string _Kategorie, string _EtikettName, string _Drucker, Dictionary<string, object> _ParameterValues, Dictionary<string, string> _MarkerValues, EMailInfo _EmailInfo, int _Anzahl, short _MandantId, bool _Design = false, bool _IsDebug = false) {
            // The DataSet is built before the template is looked up, so a missing netEtikett row
            // already throws from GetDataSetFromDatenquelle, with the data source message rather
            // than the label message.
            PrintDataSet(_Addin, _Kategorie, _EtikettName, _Drucker, DBLayer.GetDataSetFromDatenquelle(_Addin, _Kategorie, _EtikettName, _ParameterValues, _MarkerValues, _MandantId), _EmailInfo, _Anzahl, _MandantId, _Design, _IsDebug);
        }

        /// <summary>
        /// Ein Dokument anhand eines DataSets drucken
        /// </summary>
        /// <param name="_Addin">Addin (freier Name für Addins)</param>
        /// <param name="_Kategorie">Kategorie (freier Name für Addins)</param>
        /// <param name="_EtikettName">Etikettname</param>
        /// <param name="_Drucker">Drucker (bei Email-Versand immer 'NUL')</param>
        /// <param name="_DataSet">Datenset</param>
        /// <param name="_EmailInfo">Email-Informationen für Email-Versand</param>
        /// <param name="_Anzahl">Anzahl Etikettenkopien (Labelanzahl)</param>
        /// <param name="_MandantId">Mandant</param>
        public static void PrintDataSet(string _Addin, string _Kategorie, string _EtikettName, string _Drucker, DataSet _DataSet, EMailInfo _EmailInfo, int _Anzahl, short _MandantId, bool _Design = false, bool _IsDebug = false) {
            // A null DataSet ends the call silently, printing nothing and raising no error.
            if (_DataSet == null) return;
            // Declared outside the try so the finally block can dispose whichever streams
            // GetLabelAndPrinter created.
            MemoryStream labelSource = null, printerSource = null;
            try {
                // Design mode accepts any count; otherwise, e.g., Anzahl 0 throws here, and
                // ExecuteTask stores that message in Fehlertext.
                if (_Anzahl <= 0 && !_Design) throw new Exception("Ungültige Anzahl Ausfertigungen");
                LlProject projectType = LlProject.Label;
                if (!DBLayer.GetLabelAndPrinter(ref labelSource, ref printerSource, ref projectType, _Addin, _Kategorie, _EtikettName, _MandantId)) throw new Exception($"Etikett \"{_EtikettName}\" konnte nicht gefunden werden.");
                // A fresh ListLabel is used for each document and disposed afterwards, so no
                // options carry over between jobs.
                using (ListLabel LL = new ListLabel()) {
                    if (_IsDebug) {
                        // Every debug run writes to the same debug.log file in the temp folder.
                        LL.Debug = LlDebug.LogToFile;
                        LL.DebugLogFilePath = Path.Combine(Path.GetTempPath(), "debug.log");
                    }
                    // Registered before any Print or Export call so that LL_DefinePrintOptions can
                    // set the job file name when List & Label raises the event.
                    LL.DefinePrintOptions += LL_DefinePrintOptions;
                    LL.LicensingInfo = LLLicensingKey;
                    // Turns off the print options and file selection dialogs, since nobody
                    // interacts with this background worker.
                    LL.AutoShowPrintOptions = false;
                    LL.AutoShowSelectFile = false;
                    LL.AutoDestination = LlPrintMode.Normal;
                    // Hands over all tables at once; which table drives the output is decided by
                    // DataMember below.
                    LL.DataSource = _DataSet; // Mehrere Tabellen !!
                    LL.AutoMasterMode = LlAutoMasterMode.AsFields;
                    // With relations, the parent table of the first relation becomes the root,
                    // e.g. a relation Kopf→Positionen makes Kopf the driving table; without
                    // relations DataMember keeps its default.
                    if (_DataSet.Relations != null && _DataSet.Relations.Count > 0) LL.DataMember = _DataSet.Relations[0].ParentTable.TableName;
                    // Anzahl Etikettenkopien
                    if (_Design) {
                        // In design mode the count goes to the issue-count parameter, whereas
                        // normal printing sets the copy count.
                        LL.ProjectParameters["LL.IssueCount"].Value = _Anzahl.ToString();
                        LL.Design(projectType, labelSource, printerSource);
                        // Runs after the designer returns, so whatever the streams hold then is
                        // written back to the netEtikett row.
                        DBLayer.SaveLabelAndPrinter(labelSource, printerSource, projectType, _Addin, _Kategorie, _EtikettName, _MandantId);
                    } else {
                        // E-Mail versenden
                        if (_EmailInfo != null) {
                            // Receives the PDF export; the mail itself is sent by List & Label
                            // through the e-mail options set below.
                            using (MemoryStream ms = new MemoryStream()) {
                                ExportConfiguration exportConfiguration = new ExportConfiguration(LlExportTarget.Pdf, ms, labelSource, printerSource) {
                                    ShowResult = false
                                };
                                // These options make List & Label send the mail directly over SMTP
                                // with no mail window.
                                exportConfiguration.ExportOptions.Add(LlExportOption.EmailUsePrintername, "1");
                                exportConfiguration.ExportOptions.Add(LlExportOption.EmailUseTargetfile, "0");
                                exportConfiguration.ExportOptions.Add(LlExportOption.EmailWindowOpenmode, "0");
                                exportConfiguration.ExportOptions.Add(LlExportOption.EmailSendDirect, "1");
                                exportConfiguration.ExportOptions.Add(LlExportOption.EmailMapiType, "SMTP");
                                // The whole Empfaenger string goes into a single SMTP wrapper,
                                // including any semicolon-separated list.
                                exportConfiguration.ExportOptions.Add(LlExportOption.EmailTo, $"<SMTP:{_EmailInfo.Empfaenger}>");
                                exportConfiguration.ExportOptions.Add(LlExportOption.EmailCc, _EmailInfo.CC);
                                // With sender S and BCC list B: AlsKopie with B gives "S;B",
                                // AlsKopie with a blank BCC gives "S", no copy with B gives ";B",
                                // and neither gives "".
                                exportConfiguration.ExportOptions.Add(LlExportOption.EmailBcc, (_EmailInfo.AlsKopie ? $"{_EmailInfo.AbsenderEMail}" : "") + (string.IsNullOrWhiteSpace(_EmailInfo.BCC) ? "" : $";{_EmailInfo.BCC}"));
                                exportConfiguration.ExportOptions.Add(LlExportOption.EmailSubject, _EmailInfo.Betreff);
                                // Server and port come from Settings via ExecuteTask; the port is
                                // passed on as text.
                                exportConfiguration.ExportOptions.Add(LlExportOption.EmailSmtphostname, _EmailInfo.SMTPServer);
                                exportConfiguration.ExportOptions.Add(LlExportOption.EmailSmtphostport, _EmailInfo.SMTPPort);
                                // Login data is passed only when a user name is set; otherwise no
                                // credentials are given to the server.
                                if (!string.IsNullOrWhiteSpace(_EmailInfo.SMTPUser)) {
                                    exportConfiguration.ExportOptions.Add(LlExportOption.EmailSmtphostuser, _EmailInfo.SMTPUser);
                                    exportConfiguration.ExportOptions.Add(LlExportOption.EmailSmtphostpassword, _EmailInfo.SMTPPassword);
                                }
                                exportConfiguration.ExportOptions.Add(LlExportOption.EmailFrom, _EmailInfo.AbsenderEMail);
                                exportConfiguration.ExportOptions.Add(LlExportOption.EmailPersonalname, _EmailInfo.AbsenderName);
                                exportConfiguration.ExportOptions.Add(LlExportOption.EmailText, _EmailInfo.Text);
                                // The HTML body is set by its option name as a string.
                                exportConfiguration.ExportOptions.Add("Export.Mail.Body:text/html", _EmailInfo.TextHTML);
                                // Requests a PDF/A-3a conformant PDF for the mail attachment.
                                exportConfiguration.ExportOptions.Add(LlExportOption.PdfConformance, "pdfa3a");
                                LL.Export(exportConfiguration);
                            }
                        } else {
                            // The copy count applies only to printing; mail jobs export a single
                            // PDF.
                            LL.ProjectParameters[LlProjectParameter.CopyCount].Value = $"{_Anzahl}";
                            if (!string.IsNullOrWhiteSpace(_Drucker)) {
                                // The prefix test ignores case, and only the file name part
                                // becomes the job file name, e.g. "FILE:C:\Out\Etikett.prn" gives
                                // "Etikett.prn"; the stored printer settings stream is used.
                                if (_Drucker.ToUpperInvariant().StartsWith("FILE:")) {
                                    LL.ProjectParameters["zenlera.Filename"].Value = Path.GetFileName(_Drucker);
                                    LL.Print(projectType, labelSource, printerSource);
                                } else {
                                    // For a named printer the job is named after the label, and
                                    // the project comes from AutoProjectType and
                                    // AutoProjectStream; the stored printer settings stream is not
                                    // passed in this branch.
                                    LL.ProjectParameters["zenlera.Filename"].Value = _EtikettName;
                                    LL.AutoProjectType = projectType;
                                    LL.AutoProjectStream = labelSource;
                                    LL.Print(_Drucker);
                                }
                            } else {
                                // Without a printer name, the stored printer settings stream
                                // decides where the output goes.
                                LL.ProjectParameters["zenlera.Filename"].Value = _EtikettName;
                                LL.Print(projectType, labelSource, printerSource);
                            }
                        }
                    }
                }
            } finally {
                // Runs on success and on every exception, so the template streams are released
                // even when a lookup or print fails.
                if (labelSource != null) labelSource.Dispose();
                if (printerSource != null) printerSource.Dispose();
            }
        }

        /// <summary>
        /// Copies the "zenlera.Filename" project parameter into the print job's file name; any
        /// exception here, e.g. a missing parameter, is ignored and the print continues.
        /// </summary>
        private static void LL_DefinePrintOptions(object sender, EventArgs e) {
            ListLabel printLL = sender as ListLabel;
            if (printLL == null) return;
            try {
                printLL.Core.LlPrintSetOptionString(LlPrintOptionString.JobFilename, printLL.ProjectParameters["zenlera.Filename"].Value);
            } catch { }
        }
    }

    /// <summary>
    /// Die ist der eigentliche Task für das Addin
    /// </summary>
    public class PrintQueueTask : IASyncWorkerTask {
        /// <summary>
        /// 10000 ms is 10 seconds; with AutoReset false the timer raises Elapsed only once per
        /// Start.
        /// </summary>
        private const double timerIntervalMs = 10000d;
        /// <summary>
        /// Name des Tasks
        /// </summary>
        public string TaskName => "PrintQueueTask";
        /// <summary>
        /// Maximale Ausführungszeit in pro Task durchlauf
        /// </summary>
        public Timer Timer { get; } = new Timer(timerIntervalMs) { AutoReset = false };
        /// <summary>
        /// true = Der Task darf nur einmal parallel gestartet werden.
        /// </summary>
        public bool IsExclusive => true;
        /// <summary>
        /// Schaltet genaueres Debugging ein
        /// </summary>
        public bool IsDebug { get; set; } = false;
        /// <summary>
        /// Eine "Run-Methode", welche von außerhalb dieses Tasks aufgerufen wird
        /// </summary>
        public void ExecuteTask() {
            // Jobs of all addins are gathered before any is touched, then run in the order of
            // AddinNames and, within each addin, by Auftragsnummer.
            List<Druckauftrag> druckauftraege = new List<Druckauftrag>();
            foreach (string addin in AddinNames) druckauftraege.AddItems(getDruckauftraege(addin));
            if (druckauftraege.Count == 0) return;
            using (SqlConnection sqlCon = new SqlConExt()) {
                using (SqlCommand sqlUpdateCmd = new SqlCommand("", sqlCon)) {
                    // Setting GestartetAm takes the job out of the GestartetAm IS NULL selection,
                    // so neither a job being printed nor a failed one is picked up by a later run.
                    sqlUpdateCmd.CommandText = "UPDATE netDruckauftraege SET GestartetAm=GETDATE() WHERE Auftragsnummer=@Auftragsnummer";
                    sqlUpdateCmd.Parameters.Add("@Auftragsnummer", SqlDbType.Int);

                    // Commands are built once and reused for each job with new parameter values.
                    using (SqlCommand sqlDeleteCmd = new SqlCommand("", sqlCon)) {
                        sqlDeleteCmd.CommandText = "DELETE FROM netDruckauftraege WHERE Auftragsnummer=@Auftragsnummer";
                        sqlDeleteCmd.Parameters.Add("@Auftragsnummer", SqlDbType.Int);

                        using (SqlCommand sqlErrorCmd = new SqlCommand("", sqlCon)) {
                            // A failed job keeps its row, its start stamp and the error text.
                            sqlErrorCmd.CommandText = "UPDATE netDruckauftraege SET Fehlertext=@Fehlertext WHERE Auftragsnummer=@Auftragsnummer";
                            sqlErrorCmd.Parameters.Add("@Fehlertext", SqlDbType.VarChar);
                            sqlErrorCmd.Parameters.Add("@Auftragsnummer", SqlDbType.Int);

                            foreach (Druckauftrag druckauftrag in druckauftraege) {
                                sqlUpdateCmd.Parameters["@Auftragsnummer"].SetValue(druckauftrag.Auftragsnummer);
                                // This update runs outside the try, so an error here ends the
                                // whole run, and the remaining jobs keep GestartetAm NULL.
                                sqlUpdateCmd.ExecuteNonQuery();
                                try {
                                    if (druckauftrag.EMailInfo != null) {
                                        // A mail job without a configured SMTP server fails here,
                                        // and the message is stored as its Fehlertext.
                                        if (String.IsNullOrWhiteSpace(Settings.SMTPServer)) throw new Exception("Es wurde kein SMTP-Server angegeben");
                                        druckauftrag.EMailInfo.SMTPServer = Settings.SMTPServer;
                                        druckauftrag.EMailInfo.SMTPPort = $"{Settings.SMTPPort}";
                                        druckauftrag.EMailInfo.SMTPUser = Settings.SMTPUser;
                                        // Passes Settings.SMTPPassword through NetworkCredential
                                        // to get it as a string for the export options.
                                        druckauftrag.EMailInfo.SMTPPassword = new System.Net.NetworkCredential(string.Empty, Settings.SMTPPassword).Password;
                                    }
                                    // Design is always false here; a stored DataSet is printed as
                                    // it is, otherwise the label's Datenquelle SQL builds the
                                    // data.
                                    if (druckauftrag.DataSet == null) PrintModul.PrintDataSource(druckauftrag.Addin, druckauftrag.Kategorie, druckauftrag.EtikettName, druckauftrag.Drucker, druckauftrag.ParameterValues, druckauftrag.MarkerValues, druckauftrag.EMailInfo, druckauftrag.Anzahl, druckauftrag.Mandant, false, IsDebug);
                                    else PrintModul.PrintDataSet(druckauftrag.Addin, druckauftrag.Kategorie, druckauftrag.EtikettName, druckauftrag.Drucker, druckauftrag.DataSet, druckauftrag.EMailInfo, druckauftrag.Anzahl, druckauftrag.Mandant, false, IsDebug);
                                    // The row is deleted only after printing or export returned
                                    // without an exception.
                                    sqlDeleteCmd.Parameters["@Auftragsnummer"].SetValue(druckauftrag.Auftragsnummer);
                                    sqlDeleteCmd.ExecuteNonQuery();
                                } catch (Exception ex) {
                                    // Stores the full exception text, including the stack trace
                                    // and inner exceptions.
                                    sqlErrorCmd.Parameters["@Fehlertext"].SetValue(ex.ToString());
                                    sqlErrorCmd.Parameters["@Auftragsnummer"].SetValue(druckauftrag.Auftragsnummer);
                                    sqlErrorCmd.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Addins, deren Druckaufträge verarbeitet werden
        /// </summary>
        private readonly string[] AddinNames = new string[] { "zenlera.MDE.Server", "zenlera.Etikettierung" };
        /// <summary>
        /// Any failure is wrapped in CriticalException; since collection happens before marking,
        /// such an error stops ExecuteTask before any job is stamped.
        /// </summary>
        private List<Druckauftrag> getDruckauftraege(string _AddinName) {
            try {
                using (SqlConnection sqlCon = new SqlConExt()) {
                    using (SqlListReader<Druckauftrag> rdr = new SqlListReader<Druckauftrag>(sqlCon)) {
                        // Only unstarted jobs of one addin are selected, oldest Auftragsnummer
                        // first.
                        rdr.Command.CommandText = @"SELECT [Auftragsnummer], [Addin], [Kategorie], [EtikettName], [Mandant], [Dataset], [ParameterValues], [MarkerValues], [Anzahl],
    [AngelegtAm], [AngelegtVon], [GestartetAm], [Fehlertext], [EMailInfo], [Drucker]
FROM netDruckauftraege
WHERE Addin=@Addin AND GestartetAm IS NULL
ORDER BY Auftragsnummer";
                        rdr.Command.Parameters.Add("@Addin", SqlDbType.VarChar).SetValue(_AddinName);
                        return rdr.GetList();
                    }
                }
            } catch (Exception ex) {
                throw new CriticalException(ex);
            }
        }
    }
#pragma warning restore CA1062 // Externe eingehende Parameter validieren.
}
