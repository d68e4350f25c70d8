/*
 * Worker task that drains the netDruckauftraege table for one client. Each pass fetches up to
 * PoolSize unstarted jobs for the Sage.Reporting add-in. It stamps each job as started and prints
 * it. When the job carries e-mail details, it mails the printed file as an attachment and then
 * deletes the file. A failure is appended to the job's Fehlertext column and does not stop the
 * batch. After the print module reports completion, rows without error text are deleted, and
 * passes repeat until a fetch returns nothing. The constructor opens the session and client from
 * the executable's app settings before ExecuteTask can run.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using zenlera.ASyncWorker.Core;
using zenlera.ASyncWorker.Shared;
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Engine;

namespace zenlera.ASyncWorker.Addon.OLPrintQueue
{
    public class OLPrintQueueTask : IASyncWorkerTask
    {
        /// <summary>
        /// Registry path under HKLM whose Root value names the install folder that Sagede
        /// assemblies are loaded from.
        /// </summary>
        private const string SAGEOLROOTKEY = "SOFTWARE\\Sage\\Office Line\\9.0";
        private const double DefaultTimerIntervalMs = 10000d;
        /// <summary>
        /// Print timeout in milliseconds, used when the PrintingTimeout setting is missing or
        /// unparsable.
        /// </summary>
        internal const int DefaultPrintingTimeout = 30000;
        private const string AddinName = "Sage.Reporting";

        /// <summary>
        /// Resolved once, when the type is first initialized; it is null if the key or folder is
        /// missing or the lookup fails.
        /// </summary>
        private static string OLRootPath = ResolveOLRootPath();

        private static string ResolveOLRootPath()
        {
            try
            {
                string _RootPath = null;
                using (RegistryKey _Key = Registry.LocalMachine.OpenSubKey(SAGEOLROOTKEY))
                {
                    // A missing Root value becomes an empty string, which Directory.Exists
                    // rejects, so the method returns null; errors are logged, not thrown.
                    if (_Key != null) _RootPath = (_Key.GetValue("Root") ?? "").ToString();
                }
                if (Directory.Exists(_RootPath)) return _RootPath;
            }
            catch (Exception _Ex)
            {
                Log.Error("Program()", _Ex);
            }
            return null;
        }

        public string TaskName => "OLPrintQueueTask";
        public bool IsExclusive => true;
        public System.Timers.Timer Timer { get; }
        private Mandant Mandant { get; set; }
        private int PoolSize { get; }
        public int PrintingTimeout { get; }
        public bool IsDebug { get; set; }

        /// <summary>
        /// Shaped as an AppDomain assembly-resolve handler. Culture-specific resource assemblies
        /// and any name not starting with "Sagede." return null. Sagede assemblies are loaded from
        /// the Shared folder under the install root, and each path is first written to the Windows
        /// event log.
        /// </summary>
        public static Assembly AssemblyResolve(object sender, ResolveEventArgs args)
        {
            AssemblyName _AssemblyName = new AssemblyName(args.Name);
            string _Path = null;
            if (_AssemblyName.Name.EndsWith(".resources") && !_AssemblyName.CultureName.EndsWith("neutral")) return null;
            else
            {
                if (_AssemblyName.Name.StartsWith("Sagede."))
                    _Path = OLRootPath + "\\Shared\\" + _AssemblyName.Name + ".dll";
                else return null;
                EventLog.WriteEntry("zenlera ASyncWorker", _Path, EventLogEntryType.Information);
                return Assembly.LoadFrom(_Path);
            }
        }

        public OLPrintQueueTask()
        {
            // AutoReset is false, so the timer fires once per start and does not restart itself.
            Timer = new System.Timers.Timer(DefaultTimerIntervalMs) { AutoReset = false };
            System.Configuration.Configuration _Config = ConfigurationManager.OpenExeConfiguration(GetType().Assembly.Location);
            // The session uses the DBName, Benutzer and decrypted EncPasswort settings; a
            // LicenseType of "ADDON" (any letter case, trimmed) selects the AddOn token, and any
            // other value selects Abf.
            Session _Session = ApplicationEngine.CreateSession(
                _Config.AppSettings.Settings["DBName"].Value,
                _Config.AppSettings.Settings["LicenseType"].Value?.ToUpperInvariant().Trim() == "ADDON"
                    ? Sagede.OfficeLine.Shared.ApplicationToken.AddOn
                    : Sagede.OfficeLine.Shared.ApplicationToken.Abf,
                null,
                new Sagede.Core.Tools.NamePasswordCredential(
                    _Config.AppSettings.Settings["Benutzer"].Value,
                    zenlera.ASyncWorker.Shared.Tools.DecryptMsg(_Config.AppSettings.Settings["EncPasswort"].Value, Encoding.UTF8.GetString(Convert.FromBase64String("")))));
            // An unparsable Mandant setting falls back to client 0.
            Mandant = _Session.CreateMandant(_Config.AppSettings.Settings["Mandant"].Value.ToShort() ?? 0);
            // For these optional settings, an absent key or unparsable text falls back to the
            // default: IntervalMs "abc" keeps 10000 ms, and a missing PoolSize gives batches of
            // one job.
            Timer.Interval = _Config.AppSettings.Settings["IntervalMs"]?.Value.ToDouble() ?? DefaultTimerIntervalMs;
            PoolSize = _Config.AppSettings.Settings["PoolSize"]?.Value.ToInt() ?? 1;
            PrintingTimeout = _Config.AppSettings.Settings["PrintingTimeout"]?.Value.ToInt() ?? DefaultPrintingTimeout;
            // With "1", this client's rows that are stamped as started but have no error text get
            // GestartetAm cleared, so getDruckauftraege fetches them again.
            if (_Config.AppSettings.Settings["ResetUnprintedJobsOnStart"]?.Value == "1")
            {
                IGenericCommand _ResetCommand = Mandant.MainDevice.GenericConnection.CreateCommand(default(GenericCommandType), "", false);
                _ResetCommand.CommandText = "UPDATE netDruckauftraege SET GestartetAm=NULL WHERE GestartetAm IS NOT NULL AND Mandant=@Mandant AND Fehlertext IS NULL";
                _ResetCommand.AppendInParameter("Mandant", typeof(short), Mandant.Id);
                _ResetCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs fetch, print and delete passes until a fetch returns null or an empty list.
        /// </summary>
        public void ExecuteTask()
        {
            List<OLDruckauftrag> _Druckauftraege;
            while ((_Druckauftraege = getDruckauftraege())?.Count > 0)
            {
                // The three commands are built once per batch and reused for each job, with
                // parameters cleared before every use.
                IGenericCommand _StartCommand = Mandant.MainDevice.GenericConnection.CreateCommand(default(GenericCommandType), "", false);
                _StartCommand.CommandText = "UPDATE netDruckauftraege SET GestartetAm=GETDATE() WHERE Auftragsnummer=@Auftragsnummer";
                IGenericCommand _DeleteCommand = Mandant.MainDevice.GenericConnection.CreateCommand(default(GenericCommandType), "", false);
                _DeleteCommand.CommandText = "DELETE FROM netDruckauftraege WHERE Auftragsnummer=@Auftragsnummer AND Fehlertext IS NULL";
                IGenericCommand _ErrorCommand = Mandant.MainDevice.GenericConnection.CreateCommand(default(GenericCommandType), "", false);
                // Appends a timestamped line to any existing error text rather than replacing it,
                // so repeated failures of one job accumulate.
                _ErrorCommand.CommandText = "UPDATE netDruckauftraege SET Fehlertext=ISNULL(Fehlertext, '') + CONVERT(varchar, GETDATE(), 104) + ' ' + CONVERT(varchar, GETDATE(), 14) + ': ' + @Fehlertext + CHAR(13) + CHAR(10) WHERE Auftragsnummer=@Auftragsnummer";

                // The print module also receives the error command; it is disposed only after the
                // wait and the deletions below.
                using (PrintModul _PrintModul = new PrintModul(Mandant, _ErrorCommand))
                {
                    foreach (OLDruckauftrag _Auftrag in _Druckauftraege)
                    {
                        // Stamping GestartetAm before printing keeps the job out of later fetches,
                        // which select only rows where it is NULL.
                        _StartCommand.ClearParameters();
                        _StartCommand.AppendInParameter("Auftragsnummer", typeof(int), _Auftrag.Auftragsnummer);
                        _StartCommand.ExecuteNonQuery();
                        try
                        {
                            // Completion of printing is checked through PrintingCompleted after
                            // all jobs of the batch have been handed over.
                            _PrintModul.Print(_Auftrag, PrintingTimeout);
                            if (_Auftrag.EMailInfo != null)
                            {
                                // The SMTP host, port, credentials and SSL flag come from the
                                // shared Settings, not from the job.
                                using (SmtpClient _Smtp = new SmtpClient(Settings.SMTPServer, Settings.SMTPPort))
                                {
                                    _Smtp.UseDefaultCredentials = false;
                                    _Smtp.Credentials = new NetworkCredential(Settings.SMTPUser, Settings.SMTPPassword);
                                    _Smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                                    _Smtp.EnableSsl = Settings.EnableSSL;
                                    using (Sagede.OfficeLine.Shared.MailMessage _Message = new Sagede.OfficeLine.Shared.MailMessage())
                                    {
                                        EMailInfo _Info = _Auftrag.EMailInfo;
                                        // Only non-blank fields are applied; To, CC, Bcc and
                                        // ReplyTo may each hold several semicolon-separated
                                        // addresses.
                                        if (!string.IsNullOrWhiteSpace(_Info.Sender)) _Message.Sender = new MailAddress(_Info.Sender);
                                        if (!string.IsNullOrWhiteSpace(_Info.From)) _Message.From = new MailAddress(_Info.From);
                                        if (!string.IsNullOrWhiteSpace(_Info.To)) _Message.To.AddSemicolonList(_Info.To);
                                        if (!string.IsNullOrWhiteSpace(_Info.CC)) _Message.CC.AddSemicolonList(_Info.CC);
                                        if (!string.IsNullOrWhiteSpace(_Info.Bcc)) _Message.Bcc.AddSemicolonList(_Info.Bcc);
                                        if (!string.IsNullOrWhiteSpace(_Info.ReplyTo)) _Message.ReplyToList.AddSemicolonList(_Info.ReplyTo);
                                        if (!string.IsNullOrWhiteSpace(_Info.Subject)) _Message.Subject = _Info.Subject;
                                        // A non-blank HTML body takes precedence over the
                                        // plain-text body.
                                        if (!string.IsNullOrWhiteSpace(_Info.BodyHTML))
                                        {
                                            _Message.IsBodyHtml = true;
                                            _Message.Body = _Info.BodyHTML;
                                        }
                                        else
                                        {
                                            _Message.IsBodyHtml = false;
                                            _Message.Body = _Info.Body;
                                        }
                                        try
                                        {
                                            Attachment _Attachment = new Attachment(_Auftrag.Filename);
                                            // The attachment is named after DocumentName when one
                                            // is given, otherwise after the file path.
                                            _Attachment.Name = (string.IsNullOrWhiteSpace(_Info.DocumentName) ? _Auftrag.Filename : _Info.DocumentName) ?? "";
                                            _Message.Attachments.Add(_Attachment);
                                            _Smtp.Send(_Message);
                                        }
                                        finally
                                        {
                                            // Whether or not sending succeeded, the attachments
                                            // are disposed to release the file before it is
                                            // deleted; a failed delete is only logged, so it does
                                            // not mark the job as failed.
                                            _Message.Attachments.Dispose();
                                            try
                                            {
                                                File.Delete(_Auftrag.Filename);
                                            }
                                            catch (Exception _Ex)
                                            {
                                                Log.Error("OLPrintQueueTask.ExecuteTask()", _Ex);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception _Ex)
                        {
                            // Any printing or mailing failure is recorded on the job and the loop
                            // moves on to the next one; because Fehlertext is no longer NULL, that
                            // row survives the delete below.
                            _ErrorCommand.ClearParameters();
                            _ErrorCommand.AppendInParameter("Fehlertext", typeof(string), _Ex.ToString());
                            _ErrorCommand.AppendInParameter("Auftragsnummer", typeof(int), _Auftrag.Auftragsnummer);
                            _ErrorCommand.ExecuteNonQuery();
                        }
                    }

                    // Polls in 250 ms steps, with no upper bound, until the print module reports
                    // that every job is done.
                    while (!_PrintModul.PrintingCompleted)
                        Thread.Sleep(250);

                    // Runs for every job of the batch, but the delete's Fehlertext IS NULL
                    // condition keeps failed rows; those stay stamped as started and are not
                    // fetched again.
                    foreach (OLDruckauftrag _Auftrag in _Druckauftraege)
                    {
                        _DeleteCommand.ClearParameters();
                        _DeleteCommand.AppendInParameter("Auftragsnummer", typeof(int), _Auftrag.Auftragsnummer);
                        _DeleteCommand.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// A query failure is wrapped in CriticalException instead of returning an empty list, so
        /// ExecuteTask stops rather than treating the queue as empty.
        /// </summary>
        private List<OLDruckauftrag> getDruckauftraege()
        {
            try
            {
                using (SqlListOLReader<OLDruckauftrag> _Reader = new SqlListOLReader<OLDruckauftrag>(Mandant))
                {
                    // Fetches the lowest job numbers first, limited to PoolSize, and only
                    // unstarted rows for this add-in and client.
                    _Reader.Command.CommandText = @"
                            SELECT TOP(@PoolSize)
                                [Auftragsnummer], [Addin], [Kategorie], [EtikettName], [Mandant], [Dataset], [ParameterValues], [MarkerValues], [Anzahl],
                                [AngelegtAm], [AngelegtVon], [GestartetAm], [Fehlertext], [EMailInfo], [Drucker]
                            FROM netDruckauftraege
                            WHERE Addin=@Addin AND GestartetAm IS NULL AND Mandant=@Mandant
                            ORDER BY Auftragsnummer
                            ";
                    _Reader.Command.AppendInParameter("PoolSize", typeof(int), PoolSize);
                    _Reader.Command.AppendInParameter("Addin", typeof(string), AddinName);
                    _Reader.Command.AppendInParameter("Mandant", typeof(short), Mandant.Id);
                    return _Reader.GetList();
                }
            }
            catch (Exception _Ex)
            {
                throw new CriticalException(_Ex);
            }
        }
    }
}
