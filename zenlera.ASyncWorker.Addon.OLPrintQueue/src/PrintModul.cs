/*
 * Sends print jobs to the report viewer one at a time and blocks the caller until the report
 * signals completion or an error, or the timeout runs out. Print builds the standard named
 * parameters from the job, lets the job's own parameters override them, and starts a new view
 * model for that job. It then waits on an AutoResetEvent that the completion and error handlers
 * set. The error handler writes the error text and job number through the command given to the
 * constructor. activeViewModels holds the view models still in flight, and PrintingCompleted reads
 * true once it is empty. Jobs with e-mail info are redirected to a PDF file in the temp folder.
 */
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Engine;
using Sagede.Shared.ReportViewerControl;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Sagede.Shared.RealTimeData.Common;
using Sagede.OfficeLine.Shared.ServerConfiguration;

namespace zenlera.ASyncWorker.Addon.OLPrintQueue
{
    public class PrintModul : IDisposable
    {
        private Mandant Mandant { get; set; }
        private ReportViewerViewModel ReportViewerViewModel { get; set; } = new ReportViewerViewModel();
        private string AppServerEndpoint { get; set; }
        private IGenericCommand UpdateErrorCommand { get; set; }

        public bool PrintingCompleted { get => activeViewModels.Count == 0; }
        private List<ReportViewerViewModel> activeViewModels { get; } = new List<ReportViewerViewModel>();

        public PrintModul(Mandant _Mandant, IGenericCommand _UpdateErrorCommand)
        {
            Mandant = _Mandant;
            UpdateErrorCommand = _UpdateErrorCommand;

            AppServerEndpoint = string.Join("/", ServerConfigurationProxy.GetSDataHttpsEndpoint(Mandant.Credential.UseIntegratedSecurity).Address, "ol", "ControlCenterData", Mandant.DatasetName);
        }

        /// <summary>
        /// Shared by Print and both handlers and created unsignaled; being auto-reset, each Set
        /// releases a single pending wait, so an instance expects one job in flight at a time,
        /// since any job's handler releases whichever wait is pending.
        /// </summary>
        private AutoResetEvent AutoResetEvent = new AutoResetEvent(false);
        /// <summary>
        /// The timeout is passed to WaitOne(int) and so is in milliseconds; when it elapses the
        /// method throws after cleaning up.
        /// </summary>
        public void Print(OLDruckauftrag _OLDruckauftrag, int _PrintingTimeout = OLPrintQueueTask.DefaultPrintingTimeout)
        {
            // The file name is chosen when Drucker is empty or does not start with "FILE:"
            // (case-insensitive): then it is "<Auftragsnummer>.pdf", e.g. 4711 gives "4711.pdf" in
            // the temp folder. Otherwise the file-name part of Drucker is kept, e.g.
            // "file:C:\out\R1.pdf" gives "R1.pdf" in the temp folder.
            if (_OLDruckauftrag.EMailInfo != null)
            {
                // MAKE FILENAME FOR MAIL
                _OLDruckauftrag.Filename = Path.Combine(
                    Path.GetTempPath(),
                    (string.IsNullOrWhiteSpace(_OLDruckauftrag.Drucker) || !_OLDruckauftrag.Drucker.ToUpperInvariant().StartsWith("FILE:")) ?
                        string.Format("{0}.pdf", _OLDruckauftrag.Auftragsnummer) :
                        Path.GetFileName(_OLDruckauftrag.Drucker));
                _OLDruckauftrag.Drucker = new Uri(_OLDruckauftrag.Filename).AbsoluteUri;
            }

            // Job parameters win over the defaults: a name found by TryGetItem gets its value
            // replaced (e.g. "$Copies" set to "3" replaces the Anzahl-based value), and an unknown
            // name is appended.
            var baseNPs = buildNamedParameters(_OLDruckauftrag);
            if (_OLDruckauftrag.NamedParameters?.Count > 0)
            {
                foreach (var auftragNP in _OLDruckauftrag.NamedParameters)
                {
                    var baseNP = baseNPs.TryGetItem(auftragNP.KeyValue);
                    if (baseNP != null)
                        baseNP.Value = auftragNP.Value;
                    else
                        baseNPs.Add(auftragNP);
                }
            }
            // A fresh view model per job keeps each job's event handlers and parameters apart; it
            // is disposed after the wait.
            var reportViewerViewModel = new ReportViewerViewModel
            {
                ReportName = _OLDruckauftrag.Variante,
                WaitForPrintCommand = true,
                IsInline = true
            };
            reportViewerViewModel.OnPrintComplete += ReportViewerViewModel_OnPrintComplete;
            reportViewerViewModel.OnError += ReportViewerViewModel_OnError;
            // This subscribes the property-held view model, not the local one used for printing,
            // so OnSendEmail is only wired on that instance, once.
            ReportViewerViewModel.OnSendEmail -= ReportViewerViewModel_OnSendEmail;
            ReportViewerViewModel.OnSendEmail += ReportViewerViewModel_OnSendEmail;
            // Added before printing so PrintingCompleted reads false while the job runs; the
            // handlers and the cleanup below may both remove it, and a second Remove leaves the
            // list unchanged.
            activeViewModels.Add(reportViewerViewModel);
            // Passes the endpoint, the Mandant's credentials, application id, variant, the merged
            // parameters and the language code "de".
            reportViewerViewModel.PrintReport(
                AppServerEndpoint,
                Mandant.Credential.Name,
                Mandant.Credential.Password,
                _OLDruckauftrag.ApplicationId,
                _OLDruckauftrag.Variante,
                baseNPs,
                "de",
                true,
                true,
                string.Empty
            );

            // The parameterless overload is called after the configuring call above, and the wait
            // starts only once it returns.
            reportViewerViewModel.PrintReport();
            // The wait ends on completion, error or timeout. Then the view model is detached, removed
            // and disposed, and a signal it may have set meanwhile is cleared, so that a late report
            // neither releases the next job's wait nor keeps PrintingCompleted false.
            bool completed = AutoResetEvent.WaitOne(_PrintingTimeout);
            reportViewerViewModel.OnPrintComplete -= ReportViewerViewModel_OnPrintComplete;
            reportViewerViewModel.OnError -= ReportViewerViewModel_OnError;
            activeViewModels.Remove(reportViewerViewModel);
            reportViewerViewModel.Dispose();
            AutoResetEvent.Reset();
            // On timeout the view model is already detached, untracked and disposed when the
            // exception is thrown.
            if (completed == false)
                throw new Exception("Der Vorgang wurde abgebrochen");
        }

        private void ReportViewerViewModel_OnSendEmail(object sender, EventArgs<string> e)
        {

            Console.WriteLine("Test");
        }

        /// <summary>
        /// Ignores senders that are not view models and calls PrintReport again only on those with
        /// WaitForPrintCommand set.
        /// </summary>
        private void ReportViewerViewModel_OnPrinting(object sender, EventArgs e)
        {
            var reportViewerViewModel = sender as ReportViewerViewModel;
            if (reportViewerViewModel is null) return;
            if (reportViewerViewModel.WaitForPrintCommand)
                reportViewerViewModel.PrintReport();

        }
        /// <summary>
        /// Drops the finished view model from the active list and releases the wait in Print.
        /// </summary>
        private void ReportViewerViewModel_OnPrintComplete(object sender, EventArgs e)
        {
            var reportViewerViewModel = sender as ReportViewerViewModel;
            if (reportViewerViewModel is null) return;

            if (activeViewModels.Contains(reportViewerViewModel))
                activeViewModels.Remove(reportViewerViewModel);
            AutoResetEvent.Set();
        }
        /// <summary>
        /// Records the failure through UpdateErrorCommand and then releases the wait in Print as
        /// completion does. A failure to write is only logged, so the wait is still released.
        /// </summary>
        private void ReportViewerViewModel_OnError(object sender, EventArgs<Exception> e)
        {
            var reportViewerViewModel = sender as ReportViewerViewModel;
            if (reportViewerViewModel is null) return;

            try
            {
                // The job number is read back from the netAuftragsnummer parameter set in
                // buildNamedParameters; a null result is stored as 0.
                var auftragsnummer = reportViewerViewModel.GetParameterValue("netAuftragsnummer").ToInt() ?? 0;
                // The one command is reused for every error, so its parameters are cleared before
                // each run, which then carries only the text and the job number.
                UpdateErrorCommand.ClearParameters();
                // Exception.ToString() stores the exception type, message and stack trace, not
                // just the message.
                UpdateErrorCommand.AppendInParameter("Fehlertext", typeof(string), e.Value.ToString());
                UpdateErrorCommand.AppendInParameter("Auftragsnummer", typeof(int), auftragsnummer);
                UpdateErrorCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Core.Log.Error("[ReportViewerViewModel_OnError] Fehlermeldung konnte nicht geschrieben werden.", ex);
            }
            if (activeViewModels.Contains(reportViewerViewModel))
                activeViewModels.Remove(reportViewerViewModel);
            AutoResetEvent.Set();
        }

        /// <summary>
        /// Builds 23 parameters as strings with their data types. Job values come from
        /// Auftragsnummer, Drucker, Anzahl, Variante, Sprache and Erfassungsart, plus the Mandant's
        /// CountryId; the rest are fixed constants.
        /// </summary>
        private NamedParameters buildNamedParameters(OLDruckauftrag _OLDruckauftrag)
        {
            var npc = new NamedParameters
            {
                new NamedParameter
                {
                    // OnError reads this name back to find the job number, so renaming it there
                    // and here must stay in step.
                    Name = "netAuftragsnummer",
                    DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer,
                    Value = _OLDruckauftrag.Auftragsnummer.ToString()
                },
                new NamedParameter
                {
                    Name = "$StandardPrinter",
                    DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.String,
                    Value = _OLDruckauftrag.Drucker
                },
                new NamedParameter
                {
                    Name = "$PaperBin1",
                    DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer,
                    Value = "0"
                },
                new NamedParameter
                {
                    Name = "$PaperBin2Printer",
                    DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.String,
                    Value = string.Empty
                },
                new NamedParameter
                {
                    Name = "$PaperBin2",
                    DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer,
                    Value = "0"
                },
                new NamedParameter
                {
                    Name = "$PaperBin3Printer",
                    DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.String,
                    Value = string.Empty
                },
                new NamedParameter
                {
                    Name = "$PaperBin3",
                    DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer,
                    Value = "0"
                },
                new NamedParameter
                {
                    Name = "$Copies",
                    DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer,
                    Value = _OLDruckauftrag.Anzahl.ToString()
                },
                new NamedParameter
                {
                    Name = "$OutputCopyText",
                    DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer,
                    Value = "0"
                },
                new NamedParameter
                {
                    Name = "$UseBackgroundPictures",
                    DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer,
                    Value = "1"
                },
                new NamedParameter
                {
                    Name = "SuppressAllMessages",
                    DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer,
                    Value = "-1"
                },
                new NamedParameter
                {
                    Name = "$Preview",
                    DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer,
                    Value = "0"
                },
                new NamedParameter
                {
                    Name = "Variante",
                    DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.String,
                    Value = _OLDruckauftrag?.Variante
                },
                new NamedParameter
                {
                    Name = "$AccessCaption",
                    DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.String,
                    Value = string.Empty
                },
                new NamedParameter
                {
                    Name = "$Language",
                    DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.String,
                    Value = _OLDruckauftrag.Sprache
                },
                new NamedParameter
                {
                    Name = "Infodruck",
                    DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer,
                    Value = "0"
                },
                new NamedParameter
                {
                    Name = "Archivdruck",
                    DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer,
                    Value = "0"
                },
                new NamedParameter
                {
                    Name = "AenderungsNr",
                    DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer,
                    Value = "0"
                },
                new NamedParameter
                {
                    Name = "NoSelection",
                    DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer,
                    Value = "-1"
                },
                new NamedParameter
                {
                    Name = "rpConnId",
                    DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer,
                    Value = "0"
                },
                new NamedParameter
                {
                    Name = "rpCountry",
                    DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer,
                    Value =  Mandant.CountryId.ToString()
                },
                new NamedParameter
                {
                    Name = "VKIstSchlussrechnungInErfassung",
                    DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer,
                    Value = "0"
                }
            };
            // The cast to short turns Erfassungsart into its number before formatting, so a value
            // of 2 is sent as "2" and not as a name.
            npc.Add(new NamedParameter
            {
                Name = "Erfassungsart",
                DataType = Sagede.Shared.RealTimeData.Common.Enumerations.DataTypeSimple.Integer,
                Value = ((short)_OLDruckauftrag.Erfassungsart).ToString()
            });
            return npc;

        }

        /// <summary>
        /// This disposes the property-held view model and the event; the per-job view models
        /// created in Print are disposed there.
        /// </summary>
        public void Dispose()
        {
            ReportViewerViewModel.Dispose();
            AutoResetEvent.Dispose();
        }
    }
}
