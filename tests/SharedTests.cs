/*
 * Builds the payloads that the queue tests store in netDruckauftraege and checks the shared
 * decoding extensions on them. Compress gzips a DataSet's XML together with its schema, and
 * Artikel builds a one-table DataSet of numbered names. The two facts decode binary and JSON
 * payloads, including null results on blank input.
 */
using System.Data;
using System.IO;
using System.IO.Compression;
using Xunit;
using zenlera.ASyncWorker.Shared;

namespace zenlera.ASyncWorker.Tests
{
  public class SharedTests
  {
    /// <summary>
    /// Ein DataSet so verpacken, wie die Addins es in netDruckauftraege.Dataset ablegen
    /// </summary>
    public static byte[] Compress(DataSet _DataSet)
    {
      using (var ms = new MemoryStream())
      {
        // The GZipStream must be closed before ToArray so the compressed data is flushed
        // completely.
        using (var comp = new GZipStream(ms, CompressionMode.Compress))
          _DataSet.WriteXml(comp, XmlWriteMode.WriteSchema);
        return ms.ToArray();
      }
    }

    public static DataSet Artikel(params string[] _Namen)
    {
      var ds = new DataSet("Daten");
      var table = ds.Tables.Add("Artikel");
      table.Columns.Add("Nummer", typeof(int));
      table.Columns.Add("Name", typeof(string));
      // Nummer counts from 1 in argument order.
      for (int i = 0; i < _Namen.Length; i++)
        table.Rows.Add(i + 1, _Namen[i]);
      return ds;
    }

    [Fact]
    public void CompressedDataSetPayloadDecodes()
    {
      DataSet ds = Compress(Artikel("Schraube", "Mutter")).ToDataSetFromCompByteArray();
      DataTable table = ds.Tables["Artikel"];
      Assert.Equal(typeof(int), table.Columns["Nummer"].DataType);
      Assert.Equal(2, table.Rows.Count);
      Assert.Equal("Mutter", table.Rows[1]["Name"]);
      // A null or empty array decodes to null, while bytes that are not gzip throw.
      Assert.Null(((byte[])null).ToDataSetFromCompByteArray());
      Assert.Null(new byte[0].ToDataSetFromCompByteArray());
      Assert.ThrowsAny<System.Exception>(() => new byte[] { 1, 2, 3 }.ToDataSetFromCompByteArray());
    }

    [Fact]
    public void JsonPayloadsDecode()
    {
      var parameter = "{\"@Nummer\":42,\"@Name\":\"Schraube\",\"@Leer\":null}".ToParameterValuesFromJSON();
      // JSON integers come back as long, hence 42L.
      Assert.Equal(42L, parameter["@Nummer"]);
      Assert.Equal("Schraube", parameter["@Name"]);
      Assert.Null(parameter["@Leer"]);
      Assert.Equal("Lager 1", "{\"#LAGER#\":\"Lager 1\"}".ToMarkerValuesFromJSON()["#LAGER#"]);
      DataSet ds = "{\"Artikel\":[{\"Nummer\":1,\"Name\":\"Schraube\"}]}".ToDataSetFromJSON();
      Assert.Equal("Schraube", ds.Tables["Artikel"].Rows[0]["Name"]);
      // Null, empty and whitespace-only input all give null.
      foreach (string blank in new[] { null, "", "  " })
      {
        Assert.Null(blank.ToParameterValuesFromJSON());
        Assert.Null(blank.ToMarkerValuesFromJSON());
        Assert.Null(blank.ToDataSetFromJSON());
      }
    }
  }
}
