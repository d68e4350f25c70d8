// Stand-in for the Sage Office Line data layer: the generic commands of a Mandant's main device run
// through System.Data.SqlClient against the connection string of the session's database.
using System;
using System.Data;
using System.Data.SqlClient;

namespace Sagede.OfficeLine.Data
{
  public enum GenericCommandType { Text }

  public interface IGenericCommand
  {
    string CommandText { get; set; }
    void ClearParameters();
    void AppendInParameter(string _Name, Type _Type, object _Value);
    int ExecuteNonQuery();
    IGenericReader ExecuteReader();
  }

  public interface IGenericReader : IDisposable
  {
    bool Read();
    int GetInt32(string _Name);
    short GetInt16(string _Name);
    string GetString(string _Name);
    byte[] GetBytes(string _Name);
  }

  public class Device
  {
    public GenericConnection GenericConnection { get; }

    public Device(string _ConnectionString)
    {
      GenericConnection = new GenericConnection(_ConnectionString);
    }
  }

  public class GenericConnection
  {
    private readonly string connectionString;

    public GenericConnection(string _ConnectionString)
    {
      connectionString = _ConnectionString;
    }

    public IGenericCommand CreateCommand(GenericCommandType _Type, string _CommandText, bool _Prepare)
    {
      return new GenericCommand(connectionString) { CommandText = _CommandText };
    }
  }

  /// <summary>
  /// Each execution opens its own connection; a reader closes it when it is disposed.
  /// </summary>
  public class GenericCommand : IGenericCommand
  {
    private readonly string connectionString;
    private readonly SqlCommand command = new SqlCommand();

    public GenericCommand(string _ConnectionString)
    {
      connectionString = _ConnectionString;
    }

    public string CommandText { get => command.CommandText; set => command.CommandText = value; }

    public void ClearParameters() => command.Parameters.Clear();

    public void AppendInParameter(string _Name, Type _Type, object _Value)
    {
      command.Parameters.AddWithValue("@" + _Name, _Value ?? DBNull.Value);
    }

    public int ExecuteNonQuery()
    {
      using (var connection = new SqlConnection(connectionString))
      {
        connection.Open();
        command.Connection = connection;
        return command.ExecuteNonQuery();
      }
    }

    public IGenericReader ExecuteReader()
    {
      var connection = new SqlConnection(connectionString);
      connection.Open();
      command.Connection = connection;
      return new GenericReader(command.ExecuteReader(CommandBehavior.CloseConnection));
    }
  }

  /// <summary>
  /// Reads columns by name; NULL gives the type's default.
  /// </summary>
  public class GenericReader : IGenericReader
  {
    private readonly SqlDataReader reader;

    public GenericReader(SqlDataReader _Reader)
    {
      reader = _Reader;
    }

    public bool Read() => reader.Read();
    public int GetInt32(string _Name) => reader[_Name] is DBNull ? 0 : Convert.ToInt32(reader[_Name]);
    public short GetInt16(string _Name) => reader[_Name] is DBNull ? (short)0 : Convert.ToInt16(reader[_Name]);
    public string GetString(string _Name) => reader[_Name] as string;
    public byte[] GetBytes(string _Name) => reader[_Name] as byte[];
    public void Dispose() => reader.Dispose();
  }
}
