/*
 * Turns stored payloads back into objects: JSON strings into a DataSet or dictionaries through
 * Newtonsoft.Json, and GZip-compressed XML bytes into a DataSet. Every method returns null for
 * null or empty input instead of throwing.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json;

namespace zenlera.ASyncWorker.Shared
{
  public static class ExtensionMethods
  {
    public static DataSet ToDataSetFromJSON(this string _Str)
    {
      // Whitespace-only text such as " " counts as empty and yields null, not a parse error.
      if (string.IsNullOrWhiteSpace(_Str))
        return null;
      else
        return JsonConvert.DeserializeObject<DataSet>(_Str);
    }
    public static Dictionary<string, object> ToParameterValuesFromJSON(this string _Str)
    {
      if (string.IsNullOrWhiteSpace(_Str))
        return null;
      else
        return JsonConvert.DeserializeObject<Dictionary<string, object>>(_Str);
    }
    public static Dictionary<string, string> ToMarkerValuesFromJSON(this string _Str)
    {
      if (string.IsNullOrWhiteSpace(_Str))
        return null;
      else
        return JsonConvert.DeserializeObject<Dictionary<string, string>>(_Str);
    }
    public static DataSet ToDataSetFromCompByteArray(this byte[] _Array)
    {
      if (_Array == null || _Array.Length == 0)
        return null;
      else
      {
        using (var ms = new MemoryStream(_Array))
        {
          using (var comp = new GZipStream(ms, CompressionMode.Decompress))
          {
            DataSet ds = new DataSet();
            // ReadSchema applies the schema embedded in the XML, so tables and column types come
            // back as written; bytes that are not gzip data make GZipStream throw.
            ds.ReadXml(comp, XmlReadMode.ReadSchema);
            return ds;
          }
        }
      }
    }
  }
}
