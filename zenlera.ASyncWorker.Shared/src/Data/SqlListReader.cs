/*
 * Reads the rows of a SQL query into objects of T. The caller sets CommandText and any parameters
 * on Command, then calls GetList for every row or GetObject for the first row. Each row becomes an
 * object through a constructor of T that takes the SqlDataReader, so T needs that constructor
 * besides the parameterless one the constraint asks for. Dispose releases only the command; the
 * connection stays with the caller.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;

namespace zenlera.ASyncWorker.Shared.Data
{
  /// <summary>
  /// Eine Liste. Der Typparameter muss einen Constructor haben der als Parameter ein SqlDataReader nimmt.
  /// </summary>
  [DebuggerStepThrough]
  public class SqlListReader<T> : System.IDisposable where T : new()
  {
    public SqlCommand Command { get; set; }
    public SqlListReader(SqlConnection _connection)
    {
      if (_connection == null)
        throw new System.ArgumentException("SqlConnection darf nicht NULL sein!");

      // The command text starts empty, so it has to be set before GetList, or ExecuteReader fails.
      Command = new SqlCommand("", _connection);
    }
    public List<T> GetList()
    {
      List<T> retList = new List<T>();

      // The reader is closed when the loop ends, so T's constructor must copy values out of the
      // current row rather than keep the reader.
      using (SqlDataReader reader = Command.ExecuteReader())
        while (reader.Read())
          retList.Add((T)System.Activator.CreateInstance(typeof(T), new object[] { reader }));

      return retList;
    }
    public void Dispose()
    {
      if (Command != null)
      {
        Command.Dispose();
        // Setting null makes a second Dispose do nothing.
        Command = null;
      }
    }
  }
  
  [DebuggerStepThrough]
  public class SqlObjectReader<T> : System.IDisposable where T : new()
  {
    public SqlCommand Command { get; set; }
    public SqlObjectReader(SqlConnection _connection)
    {
      if (_connection == null)
        throw new System.ArgumentException("SqlConnection darf nicht NULL sein!");

      Command = new SqlCommand("", _connection);
    }
    public T GetObject()
    {
      // SingleRow lets the provider stop after the first row; any further rows are ignored.
      using (SqlDataReader reader = Command.ExecuteReader(CommandBehavior.SingleRow))
      {
        if (reader.Read())
          return (T)System.Activator.CreateInstance(typeof(T), new object[] { reader });
      }

      // No row yields default(T), which is null for reference types.
      return default(T);
    }
    public void Dispose()
    {
      if (Command != null)
      {
        Command.Dispose();
        Command = null;
      }
    }
  }
}
