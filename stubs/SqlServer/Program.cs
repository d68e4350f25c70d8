// Stand-in for SQL Server: a small TDS 7.4 server on 127.0.0.1 that hands every statement to SQLite
// (Microsoft.Data.Sqlite), which does the real work. It understands only what Mono's SqlClient sends
// for this project: PRELOGIN (no encryption), LOGIN7 (any login), SQLBatch and RPC sp_executesql.
// Start: dotnet SqlServerStub.dll <port> <sqlite file> [script.sql ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
  public static class Program
  {
    public static readonly object DbLock = new object();
    public static SqliteConnection Db;

    public static void Main(string[] _Args)
    {
      Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
      Db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _Args[1] }.ToString());
      Db.Open();
      foreach (string script in _Args.Skip(2))
        using (SqliteCommand cmd = Db.CreateCommand())
        {
          cmd.CommandText = TSql.ToSqlite(File.ReadAllText(script));
          cmd.ExecuteNonQuery();
        }
      var listener = new TcpListener(IPAddress.Loopback, int.Parse(_Args[0]));
      listener.Start();
      Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{_Args[0]}");
      while (true)
      {
        TcpClient client = listener.AcceptTcpClient();
        // Each connection runs on its own background thread, but every statement goes through the
        // single SQLite connection under Program.DbLock, so statements of different sessions run
        // one after another, unlike SQL Server, which executes sessions concurrently.
        new Thread(() => new TdsSession(client.GetStream()).Run()) { IsBackground = true }.Start();
      }
    }
  }

  /// <summary>
  /// Rewrites the T-SQL that the project sends into SQLite's dialect, no more than it needs.
  /// </summary>
  public static class TSql
  {
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    public static string ToSqlite(string _Sql)
    {
      // Outside string literals: N'..' becomes '..', string concatenation + becomes ||
      var sb = new StringBuilder();
      bool literal = false;
      for (int i = 0; i < _Sql.Length; i++)
      {
        char c = _Sql[i];
        // Every + outside a literal becomes SQLite's ||, numeric addition included, where T-SQL
        // adds numbers with +.
        if (c == '\'') literal = !literal;
        else if (!literal && c == '+') { sb.Append("||"); continue; }
        else if (!literal && (c == 'N' || c == 'n') && i + 1 < _Sql.Length && _Sql[i + 1] == '\''
                 && (i == 0 || !char.IsLetterOrDigit(_Sql[i - 1]) && _Sql[i - 1] != '_')) continue;
        sb.Append(c);
      }
      string sql = sb.ToString();
      sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)", "INTEGER", Options);
      sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", Options);
      sql = Regex.Replace(sql, @"\bGETDATE\s*\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f','now','localtime')", Options);
      sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", Options);
      sql = Regex.Replace(sql, @"\bCONVERT\s*\(\s*n?varchar\s*(\(\s*\d+\s*\))?\s*,\s*(.+?)\s*,\s*104\s*\)", "strftime('%d.%m.%Y', $2)", Options);
      sql = Regex.Replace(sql, @"\bCONVERT\s*\(\s*n?varchar\s*(\(\s*\d+\s*\))?\s*,\s*(.+?)\s*,\s*14\s*\)", "replace(strftime('%H:%M:%f', $2), '.', ':')", Options);
      // Only the first TOP(...) is rewritten, and its LIMIT is appended to the end of the whole
      // batch, whereas SQL Server applies TOP to the statement that contains it.
      Match top = Regex.Match(sql, @"\bTOP\s*\(\s*([^)]+?)\s*\)", Options);
      if (top.Success)
        sql = sql.Remove(top.Index, top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
      return sql;
    }
  }

  /// <summary>
  /// One client connection: reads TDS messages, answers each with a token stream.
  /// </summary>
  public class TdsSession
  {
    private const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
    private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
    // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, case insensitive, sort id 52 (code page 1252)
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private enum Col { Int16, Int32, Int64, Bit, Float, DateTime, Binary, Text }

    private readonly Stream net;
    private int packetSize = 4096;
    private byte packetId;

    public TdsSession(Stream _Net)
    {
      net = _Net;
    }

    public void Run()
    {
      try
      {
        while (true)
        {
          byte[] data = ReadMessage(out byte type);
          var w = new TdsWriter();
          try
          {
            switch (type)
            {
              case 0x12: PreLogin(w); break;
              case 0x10: Login(data, w); break;
              case 0x01: Execute(Encoding.Unicode.GetString(data, BitConverter.ToInt32(data, 0), data.Length - BitConverter.ToInt32(data, 0)), null, w, false); break;
              case 0x03: Rpc(data, w); break;
              case 0x06: w.Done(0xFD, 0x20, 0, 0); break;
              default: throw new NotSupportedException($"TDS packet type 0x{type:X2} is not supported");
            }
          }
          catch (Exception ex)
          {
            w = new TdsWriter();
            // Every failure is reported with the same error number, state and severity and the
            // exception's message, whatever its cause, where SQL Server sends the number of the
            // actual error.
            w.Token(0xAA, t =>
            {
              t.Write(50000);
              t.Write((byte)1);
              t.Write((byte)16);
              t.UsVarChar(ex.Message);
              t.BVarChar("SqlServerStub");
              t.BVarChar("");
              t.Write(1);
            });
            w.Done(type == 0x03 ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0);
          }
          Send(w.ToArray());
        }
      }
      catch (IOException) { }
      finally { net.Dispose(); }
    }

    private byte[] ReadMessage(out byte _Type)
    {
      var data = new MemoryStream();
      var header = new byte[8];
      do
      {
        net.ReadExactly(header);
        _Type = header[0];
        var body = new byte[(header[2] << 8 | header[3]) - 8];
        net.ReadExactly(body);
        data.Write(body);
      } while ((header[1] & 1) == 0);
      return data.ToArray();
    }

    private void Send(byte[] _Payload)
    {
      int pos = 0;
      do
      {
        int n = Math.Min(packetSize - 8, _Payload.Length - pos);
        bool last = pos + n == _Payload.Length;
        net.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, ++packetId, 0 });
        net.Write(_Payload, pos, n);
        pos += n;
      } while (pos < _Payload.Length);
    }

    /// <summary>
    /// Encryption is answered as not supported, so no TLS handshake follows and the client sends
    /// LOGIN7 unencrypted, where SQL Server can offer encryption.
    /// </summary>
    private static void PreLogin(TdsWriter _W)
    {
      // VERSION 15.0.2000, ENCRYPTION NOT_SUP, INSTOPT, MARS off
      var options = new (byte Token, byte[] Data)[] { (0, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (4, new byte[] { 0 }) };
      int offset = options.Length * 5 + 1;
      foreach (var option in options)
      {
        _W.Write(new byte[] { option.Token, (byte)(offset >> 8), (byte)offset, 0, (byte)option.Data.Length });
        offset += option.Data.Length;
      }
      _W.Write((byte)0xFF);
      foreach (var option in options) _W.Write(option.Data);
    }

    /// <summary>
    /// Any login is accepted: user name and password are never read, unlike SQL Server, which
    /// authenticates them; only the requested packet size and the database name are used.
    /// </summary>
    private void Login(byte[] _Data, TdsWriter _W)
    {
      int requested = BitConverter.ToInt32(_Data, 8);
      string database = Encoding.Unicode.GetString(_Data, BitConverter.ToUInt16(_Data, 68), BitConverter.ToUInt16(_Data, 70) * 2);
      _W.Token(0xE3, t => { t.Write((byte)1); t.BVarChar(database.Length > 0 ? database : "master"); t.BVarChar("master"); });
      _W.Token(0xE3, t => { t.Write((byte)7); t.Write((byte)Collation.Length); t.Write(Collation); t.Write((byte)0); });
      if (requested > 512) packetSize = requested;
      _W.Token(0xE3, t => { t.Write((byte)4); t.BVarChar(packetSize.ToString()); t.BVarChar("4096"); });
      _W.Token(0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); t.BVarChar("SqlServerStub"); t.Write(new byte[] { 15, 0, 0x07, 0xD0 }); });
      _W.Done(0xFD, 0, 0, 0);
    }

    /// <summary>
    /// RPC sp_executesql: statement, parameter declarations, then the parameters by name.
    /// </summary>
    private void Rpc(byte[] _Data, TdsWriter _W)
    {
      int headers = BitConverter.ToInt32(_Data, 0);
      var r = new BinaryReader(new MemoryStream(_Data, headers, _Data.Length - headers));
      ushort nameLength = r.ReadUInt16();
      string proc = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "") : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
      // Only sp_executesql is served; any other procedure call fails with an error, unlike SQL
      // Server, which runs stored procedures.
      if (proc != "sp_executesql") throw new NotSupportedException($"Procedure '{proc}' is not supported");
      r.ReadUInt16();
      var values = new List<KeyValuePair<string, object>>();
      while (r.BaseStream.Position < r.BaseStream.Length)
      {
        string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
        r.ReadByte();
        values.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
      }
      Execute((string)values[0].Value, values.Skip(2), _W, true);
    }

    private static object ReadValue(BinaryReader _R)
    {
      byte type = _R.ReadByte();
      switch (type)
      {
        case 0x26: case 0x68: case 0x6D: case 0x6F: // INTN, BITN, FLTN, DATETIMN
          _R.ReadByte();
          byte[] b = _R.ReadBytes(_R.ReadByte());
          if (b.Length == 0) return DBNull.Value;
          if (type == 0x6D) return b.Length == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
          if (type == 0x6F) return BaseDate.AddDays(BitConverter.ToInt32(b)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) * 10 / 3.0)).ToString(DateFormat);
          return b.Length == 1 ? b[0] : b.Length == 2 ? BitConverter.ToInt16(b) : b.Length == 4 ? BitConverter.ToInt32(b) : BitConverter.ToInt64(b);
        case 0xA5: case 0xAD: case 0xA7: case 0xAF: case 0xE7: case 0xEF: // (var)binary, (var)char, n(var)char
          ushort max = _R.ReadUInt16();
          bool text = type != 0xA5 && type != 0xAD;
          if (text) _R.ReadBytes(5);
          byte[] bytes;
          if (max == 0xFFFF)
          {
            if (_R.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
            var plp = new MemoryStream();
            for (uint chunk; (chunk = _R.ReadUInt32()) > 0;) plp.Write(_R.ReadBytes((int)chunk));
            bytes = plp.ToArray();
          }
          else
          {
            ushort length = _R.ReadUInt16();
            if (length == 0xFFFF) return DBNull.Value;
            bytes = _R.ReadBytes(length);
          }
          if (!text) return bytes;
          return (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(bytes);
        default:
          throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported");
      }
    }

    private static void Execute(string _Sql, IEnumerable<KeyValuePair<string, object>> _Parameters, TdsWriter _W, bool _Rpc)
    {
      byte done = _Rpc ? (byte)0xFF : (byte)0xFD;
      lock (Program.DbLock)
        using (SqliteCommand cmd = Program.Db.CreateCommand())
        {
          cmd.CommandText = TSql.ToSqlite(_Sql);
          foreach (var p in _Parameters ?? Enumerable.Empty<KeyValuePair<string, object>>())
            cmd.Parameters.AddWithValue(p.Key, p.Value);
          using (SqliteDataReader reader = cmd.ExecuteReader())
          {
            do
            {
              if (reader.FieldCount == 0) continue;
              var types = Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
              var rows = new List<object[]>();
              while (reader.Read())
              {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
                for (int i = 0; i < row.Length; i++)
                  if (types[i] == "BLOB" && !(row[i] is DBNull)) types[i] = reader.GetDataTypeName(i);
              }
              WriteResult(_W, reader, types.Select(ToCol).ToArray(), rows);
              _W.Done(done, 0x11, 0xC1, rows.Count);
            } while (reader.NextResult());
            if (reader.RecordsAffected >= 0) _W.Done(done, 0x11, 0xC5, reader.RecordsAffected);
          }
        }
      if (_Rpc)
      {
        _W.Write((byte)0x79);
        _W.Write(0);
        _W.Done(0xFE, 0, 0, 0);
      }
      else _W.Done(0xFD, 0, 0, 0);
    }

    /// <summary>
    /// The SQL type of a result column follows the declared type of the SQLite column.
    /// </summary>
    private static Col ToCol(string _DeclaredType)
    {
      string d = _DeclaredType.ToUpperInvariant();
      if (d.Contains("SMALLINT")) return Col.Int16;
      if (d.Contains("BIGINT")) return Col.Int64;
      if (d.Contains("INT")) return Col.Int32;
      if (d.Contains("BIT")) return Col.Bit;
      if (d.Contains("FLOA") || d.Contains("REAL") || d.Contains("DOUB")) return Col.Float;
      if (d.Contains("DATE")) return Col.DateTime;
      if (d.Contains("BINARY") || d.Contains("BLOB") || d.Contains("IMAGE")) return Col.Binary;
      return Col.Text;
    }

    private static void WriteResult(TdsWriter _W, SqliteDataReader _Reader, Col[] _Cols, List<object[]> _Rows)
    {
      _W.Write((byte)0x81);
      _W.Write((ushort)_Cols.Length);
      for (int i = 0; i < _Cols.Length; i++)
      {
        _W.Write(0);
        _W.Write((ushort)1); // nullable
        switch (_Cols[i])
        {
          case Col.Int16: _W.Write(new byte[] { 0x26, 2 }); break;
          case Col.Int32: _W.Write(new byte[] { 0x26, 4 }); break;
          case Col.Int64: _W.Write(new byte[] { 0x26, 8 }); break;
          case Col.Bit: _W.Write(new byte[] { 0x68, 1 }); break;
          case Col.Float: _W.Write(new byte[] { 0x6D, 8 }); break;
          case Col.DateTime: _W.Write(new byte[] { 0x6F, 8 }); break;
          case Col.Binary: _W.Write(new byte[] { 0xA5, 0xFF, 0xFF }); break;
          // Every text column is described as nvarchar(max) with one fixed collation, whatever
          // length it was declared with, unlike SQL Server, which reports the declared type and
          // length.
          default: _W.Write(new byte[] { 0xE7, 0xFF, 0xFF }); _W.Write(Collation); break;
        }
        _W.BVarChar(_Reader.GetName(i));
      }
      foreach (object[] row in _Rows)
      {
        _W.Write((byte)0xD1);
        for (int i = 0; i < _Cols.Length; i++)
          WriteValue(_W, _Cols[i], row[i]);
      }
    }

    private static void WriteValue(TdsWriter _W, Col _Col, object _Value)
    {
      bool plp = _Col == Col.Binary || _Col == Col.Text;
      if (_Value is DBNull)
      {
        if (plp) _W.Write(ulong.MaxValue);
        else _W.Write((byte)0);
        return;
      }
      switch (_Col)
      {
        case Col.Int16: _W.Write((byte)2); _W.Write(Convert.ToInt16(_Value)); break;
        case Col.Int32: _W.Write((byte)4); _W.Write(Convert.ToInt32(_Value)); break;
        case Col.Int64: _W.Write((byte)8); _W.Write(Convert.ToInt64(_Value)); break;
        case Col.Bit: _W.Write((byte)1); _W.Write((byte)(Convert.ToInt64(_Value) != 0 ? 1 : 0)); break;
        case Col.Float: _W.Write((byte)8); _W.Write(Convert.ToDouble(_Value)); break;
        case Col.DateTime:
          DateTime date = DateTime.Parse(Convert.ToString(_Value), System.Globalization.CultureInfo.InvariantCulture);
          _W.Write((byte)8);
          _W.Write((date.Date - BaseDate).Days);
          _W.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
          break;
        default:
          string text = _Value is byte[] raw ? Encoding.UTF8.GetString(raw) : Convert.ToString(_Value, System.Globalization.CultureInfo.InvariantCulture);
          byte[] bytes = _Col == Col.Text ? Encoding.Unicode.GetBytes(text) : _Value as byte[] ?? Encoding.UTF8.GetBytes(text);
          _W.Write((ulong)bytes.Length);
          if (bytes.Length > 0)
          {
            _W.Write(bytes.Length);
            _W.Write(bytes);
          }
          _W.Write(0);
          break;
      }
    }
  }

  /// <summary>
  /// Little-endian token writer with the TDS string forms.
  /// </summary>
  public class TdsWriter : BinaryWriter
  {
    public TdsWriter() : base(new MemoryStream(), Encoding.Unicode) { }
    public byte[] ToArray() => ((MemoryStream)BaseStream).ToArray();
    public void BVarChar(string _Text)
    {
      Write((byte)_Text.Length);
      Write(Encoding.Unicode.GetBytes(_Text));
    }
    public void UsVarChar(string _Text)
    {
      Write((ushort)_Text.Length);
      Write(Encoding.Unicode.GetBytes(_Text));
    }
    /// <summary>
    /// A token whose USHORT length precedes its body
    /// </summary>
    public void Token(byte _Type, Action<TdsWriter> _Body)
    {
      var body = new TdsWriter();
      _Body(body);
      byte[] bytes = body.ToArray();
      Write(_Type);
      Write((ushort)bytes.Length);
      Write(bytes);
    }
    public void Done(byte _Token, ushort _Status, ushort _CurCmd, long _Count)
    {
      Write(_Token);
      Write(_Status);
      Write(_CurCmd);
      Write(_Count);
    }
  }
}
