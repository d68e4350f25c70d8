/*
 * Small conversion helpers used when print jobs and their settings are read. The nullable parsers
 * turn null, DBNull, blank or unparsable input into null instead of throwing. Two JSON readers
 * build e-mail details and named parameters. One helper adds semicolon-separated addresses to a
 * mail collection, and two others look up positions in any sequence.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using Newtonsoft.Json;
using zenlera.ASyncWorker.Shared;
using Sagede.Shared.RealTimeData.Common;

namespace zenlera.ASyncWorker.Addon.OLPrintQueue
{
    public static class ExtensionMethods
    {
        public static EMailInfo ToEMailInfoFromJSON(this string _Str)
        {
            if (string.IsNullOrWhiteSpace(_Str)) return null;
            else return JsonConvert.DeserializeObject<EMailInfo>(_Str);
        }

        /// <summary>
        /// Parses the object's ToString() text, so a boxed int and a numeric string take the same
        /// path: "12" gives 12, while "12.5" or "abc" give null.
        /// </summary>
        public static int? ToInt(this object _Obj)
        {
            if (_Obj == null || _Obj == DBNull.Value) return null;
            else
            {
                int _res;
                if (int.TryParse(_Obj.ToString(), out _res)) return _res;
                else return null;
            }
        }

        /// <summary>
        /// Takes a string, unlike the object overloads; TryParse uses the current culture, so
        /// whether "1.5" reads as one and a half depends on the machine's decimal separator.
        /// </summary>
        public static double? ToDouble(this string _Str)
        {
            if (string.IsNullOrWhiteSpace(_Str)) return null;
            else
            {
                double _res;
                if (!double.TryParse(_Str, out _res)) return null;
                else return _res;
            }
        }

        public static short? ToShort(this object _Obj)
        {
            if (_Obj == null || _Obj == DBNull.Value) return null;
            else
            {
                short _res;
                if (short.TryParse(_Obj.ToString(), out _res)) return _res;
                else return null;
            }
        }

        /// <summary>
        /// Boolean.TryParse accepts only "true" or "false" in any letter case, so "1" or "0" yield
        /// null rather than a value.
        /// </summary>
        public static Boolean? ToBool(this object _Obj)
        {
            if (_Obj == null || _Obj == DBNull.Value) return null;
            else
            {
                Boolean _res;
                if (Boolean.TryParse(_Obj.ToString(), out _res)) return _res;
                else return null;
            }
        }

        public static NamedParameters ToNamedParameters(this object _Obj)
        {
            if (_Obj == null || _Obj == DBNull.Value) return null;
            else return JsonConvert.DeserializeObject<NamedParameters>(_Obj.ToString());
        }

        /// <summary>
        /// Empty pieces from doubled or trailing semicolons are dropped, so "a;;b;" adds two
        /// entries; pieces are not trimmed, and the collection's Add throws on text it cannot parse
        /// as an address.
        /// </summary>
        public static void AddSemicolonList(this MailAddressCollection _Collection, string _Mailaddresses)
        {
            if (string.IsNullOrWhiteSpace(_Mailaddresses)) return;
            string[] _Recipients = _Mailaddresses.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string _Recipient in _Recipients)
                _Collection.Add(_Recipient);
        }

        /// <summary>
        /// Walks the sequence once, counting positions from zero, and returns the first position
        /// whose item matches, or -1 when none does, including for an empty sequence.
        /// </summary>
        public static int FindIndex<T>(this IEnumerable<T> items, Func<T, bool> predicate)
        {
            if (items == null) throw new ArgumentNullException("items");
            if (predicate == null) throw new ArgumentNullException("predicate");

            int retVal = 0;
            foreach (var item in items)
            {
                if (predicate(item)) return retVal;
                retVal++;
            }
            return -1;
        }

        /// <summary>
        /// Compares with the default equality comparer, so searching for null finds the first null
        /// element.
        /// </summary>
        public static int IndexOf<T>(this IEnumerable<T> items, T item)
        {
            return items.FindIndex(i => EqualityComparer<T>.Default.Equals(item, i));
        }

    }
}
