/*
 * Holds one print job read from the netDruckauftraege queue table. Either of two constructors
 * builds it from a reader row, and both read the same columns. Each constructor derives extra
 * fields from the raw columns. The category picks an application id and the label name's prefix
 * picks the capture type. Compressed bytes and JSON text become a data set, named parameters,
 * marker values and e-mail details. Most properties are set only during construction. Drucker and
 * Filename stay writable, and neither constructor fills Filename.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Newtonsoft.Json;
using zenlera.ASyncWorker.Shared;
using Sagede.OfficeLine.Data;
using Sagede.Shared.RealTimeData.Common;

namespace zenlera.ASyncWorker.Addon.OLPrintQueue
{
    public class OLDruckauftrag
    {
        /// <summary>
        /// Kind of document a job belongs to, chosen from the label name's prefix; Unbekannt stays
        /// when the label name is null or matches no prefix.
        /// </summary>
        public enum Erfassungstypen : short
        {
            Unbekannt = 0,
            Verkauf = 4000,
            Einkauf = 4100,
            Mahnung = 1000,
            Saldenbestaetigung = 1100,
            Zahlungsavis = 1200,
            Lastschriftavis = 1300
        }

        /// <summary>
        /// Assigned only by the constructors; the queue task uses it as the key to stamp, fail and
        /// delete the job's row.
        /// </summary>
        public int? Auftragsnummer { get; private set; }
        public string Addin { get; }
        public string Kategorie { get; }

        public Erfassungstypen Erfassungsart { get; } = Erfassungstypen.Unbekannt;
        public string Sprache { get; } = "de";
        public string ApplicationId { get; } = null;
        public string EtikettName { get; }
        public string Variante { get; } = null;
        public Int16 Mandant { get; }
        public bool IstKopie { get; } = false;
        public int? BelID { get; } = null;
        public DataSet DataSet { get; }
        public NamedParameters NamedParameters { get; } = null;
        public Dictionary<string, string> MarkerValues { get; }
        public EMailInfo EMailInfo { get; }
        public Int16 Anzahl { get; }

        public string Drucker { get; set; }
        public string Filename { get; set; }

        /// <summary>
        /// Leaves every property at its initializer or type default: Erfassungsart is Unbekannt,
        /// Sprache is "de", and the rest are null or zero.
        /// </summary>
        public OLDruckauftrag() { }

        /// <summary>
        /// Reads through the generic reader abstraction; here Mandant and Anzahl are assigned
        /// directly, without the null handling used by the SqlDataReader overload.
        /// </summary>
        public OLDruckauftrag(IGenericReader _Reader)
        {
            Auftragsnummer = _Reader.GetInt32("Auftragsnummer");
            Addin = _Reader.GetString("Addin");
            Kategorie = _Reader.GetString("Kategorie");
            // Matching ignores letter case and surrounding blanks, so " rewe " gives "Rewe"; any
            // other category leaves ApplicationId null.
            if(Kategorie != null)
                switch (Kategorie.ToUpperInvariant().Trim())
                {
                    case "ABF":
                        ApplicationId = "Abf";
                        break;
                    case "REWE":
                        ApplicationId = "Rewe";
                        break;
                }
            EtikettName = _Reader.GetString("EtikettName");
            if(EtikettName != null)
            {
                // Variante is the label name unchanged; the prefixes are tested on its upper-cased
                // form, so "rptVK_Rechnung" yields Verkauf and "Sonstiges" keeps Unbekannt.
                Variante = EtikettName;
                if (Variante.ToUpperInvariant().StartsWith("RPTVK"))
                    Erfassungsart = Erfassungstypen.Verkauf;
                else if (Variante.ToUpperInvariant().StartsWith("RPTEK"))
                    Erfassungsart = Erfassungstypen.Einkauf;
                else if (Variante.ToUpperInvariant().StartsWith("RPTFIBUMA"))
                    Erfassungsart = Erfassungstypen.Mahnung;
                else if (Variante.ToUpperInvariant().StartsWith("RPTFIBUSA"))
                    Erfassungsart = Erfassungstypen.Saldenbestaetigung;
                else if (Variante.ToUpperInvariant().StartsWith("RPTZVKZA"))
                    Erfassungsart = Erfassungstypen.Zahlungsavis;
                else if (Variante.ToUpperInvariant().StartsWith("RPTZVKLA"))
                    Erfassungsart = Erfassungstypen.Lastschriftavis;
            }
            Mandant = _Reader.GetInt16("Mandant");
            // The Dataset column holds compressed bytes that an extension method unpacks into a
            // DataSet.
            DataSet = _Reader.GetBytes("Dataset").ToDataSetFromCompByteArray();
            // The parameter JSON is first parsed as a print parameter collection; if that yields
            // null, the null-conditional call leaves NamedParameters null.
            NamedParameters = PrintParamCollection.FromJSON(_Reader.GetString("ParameterValues"))?.ToNamedParameters();
            MarkerValues = _Reader.GetString("MarkerValues").ToMarkerValuesFromJSON();
            // Blank EMailInfo text gives null, which the queue task takes as print only, with no
            // mail sent.
            EMailInfo = _Reader.GetString("EMailInfo").ToEMailInfoFromJSON();
            Anzahl = _Reader.GetInt16("Anzahl");
            Drucker = _Reader.GetString("Drucker");
        }

        /// <summary>
        /// Maps the same columns as the other constructor, but from a SqlDataReader; its Int16
        /// reads come back nullable, hence the .Value and ?? handling below.
        /// </summary>
        public OLDruckauftrag(SqlDataReader _Reader)
        {
            Auftragsnummer = _Reader.GetInt32("Auftragsnummer");
            Addin = _Reader.GetString("Addin");
            Kategorie = _Reader.GetString("Kategorie");
            if (Kategorie != null)
                switch (Kategorie.ToUpperInvariant().Trim())
                {
                    case "ABF":
                        ApplicationId = "Abf";
                        break;
                    case "REWE":
                        ApplicationId = "Rewe";
                        break;
                }
            EtikettName = _Reader.GetString("EtikettName");
            if (EtikettName != null)
            {
                Variante = EtikettName;
                if (Variante.ToUpperInvariant().StartsWith("RPTVK"))
                    Erfassungsart = Erfassungstypen.Verkauf;
                else if (Variante.ToUpperInvariant().StartsWith("RPTEK"))
                    Erfassungsart = Erfassungstypen.Einkauf;
                else if (Variante.ToUpperInvariant().StartsWith("RPTFIBUMA"))
                    Erfassungsart = Erfassungstypen.Mahnung;
                else if (Variante.ToUpperInvariant().StartsWith("RPTFIBUSA"))
                    Erfassungsart = Erfassungstypen.Saldenbestaetigung;
                else if (Variante.ToUpperInvariant().StartsWith("RPTZVKZA"))
                    Erfassungsart = Erfassungstypen.Zahlungsavis;
                else if (Variante.ToUpperInvariant().StartsWith("RPTZVKLA"))
                    Erfassungsart = Erfassungstypen.Lastschriftavis;
            }
            // .Value throws InvalidOperationException when the Mandant column is NULL, so such a
            // row cannot be constructed.
            Mandant = _Reader.GetInt16("Mandant").Value;
            DataSet = _Reader.GetBytes("Dataset").ToDataSetFromCompByteArray();
            NamedParameters = PrintParamCollection.FromJSON(_Reader.GetString("ParameterValues"))?.ToNamedParameters();
            MarkerValues = _Reader.GetString("MarkerValues").ToMarkerValuesFromJSON();
            EMailInfo = _Reader.GetString("EMailInfo").ToEMailInfoFromJSON();
            // A NULL copy count becomes 0.
            Anzahl = _Reader.GetInt16("Anzahl") ?? 0;
            Drucker = _Reader.GetString("Drucker");
        }

    }
}
