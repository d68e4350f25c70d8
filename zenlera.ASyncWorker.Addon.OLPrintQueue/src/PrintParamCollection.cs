/*
 * Holds report parameters as typed strings that can be loaded from JSON and turned into the report
 * viewer's NamedParameters. A PrintParam serializes as {"typ":…,"val":…}, and the collection maps
 * parameter names to them. E.g. {"$Copies":{"typ":2,"val":"3"}} yields an Integer parameter
 * "$Copies" with value "3".
 */
using zenlera.ASyncWorker.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Engine;
using Sagede.Shared.RealTimeData.Common;
using Sagede.Shared.ReportViewerControl;
using System;
using System.Collections.Generic;

namespace zenlera.ASyncWorker.Addon.OLPrintQueue
{
    public class PrintParam
    {
        /// <summary>
        /// ToNamedParameters casts this enum by number to the library's DataTypeSimple, so the
        /// member order must match it: Undefined is 0, Boolean 1, Integer 2.
        /// </summary>
        public enum DataTypeSimple { Undefined, Boolean, Integer, Decimal, Date, String, DateTime, Time, Duration }

        [JsonProperty("typ")]
        public DataTypeSimple DataType { get; set; }

        [JsonProperty("val")]
        public string Value { get; set; }

        public PrintParam(DataTypeSimple _DataType, string _Value)
        {
            DataType = _DataType;
            Value = _Value;
        }
    }

    public class PrintParamCollection : Dictionary<string, PrintParam>
    {
        /// <summary>
        /// Dictionary.Add throws ArgumentException on a duplicate key; the created parameter is
        /// returned to the caller.
        /// </summary>
        public PrintParam Add(string _Key, PrintParam.DataTypeSimple _DataType, string _Value)
        {
            var pp = new PrintParam(_DataType, _Value);
            Add(_Key, pp);
            return pp;
        }

        public static PrintParamCollection FromJSON(string _Str)
        {
            // Empty or whitespace input gives null rather than an empty collection, so callers
            // must check for null.
            if (string.IsNullOrWhiteSpace(_Str)) return null;

            return JsonConvert.DeserializeObject<PrintParamCollection>(_Str);
        }

        public NamedParameters ToNamedParameters()
        {
            var npc = new NamedParameters();
            foreach (var key in Keys)
                npc.Add(new NamedParameter(key, this[key].Value, (Enumerations.DataTypeSimple)this[key].DataType));

            return npc;
        }
    }
}
