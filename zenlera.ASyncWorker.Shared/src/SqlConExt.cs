/*
 * Opens a SqlConnection from the static ConnectionString on construction and closes it on Dispose,
 * so it belongs in a using block. It converts implicitly to SqlConnection, so it can be passed
 * wherever a connection is expected.
 */
using System;
using System.Data.SqlClient;

namespace zenlera.ASyncWorker.Shared
{
  /// <summary>
  /// Nutzung mit using()!
  /// </summary>
  public class SqlConExt:IDisposable
  {
    /// <summary>
    /// Must be set before the first instance is created, because each constructor reads it.
    /// </summary>
    public static string ConnectionString { get; set; }
    private SqlConnection sqlConnection = null;
    public static implicit operator SqlConnection(SqlConExt _sqlConExt)
    {
      return _sqlConExt.sqlConnection;
    }
    public SqlConExt()
    {
      sqlConnection = new SqlConnection(ConnectionString);
      try
      {
        sqlConnection.Open();
      }
      catch
      {
        // A failed Open disposes the connection and rethrows, so no connection is left behind.
        sqlConnection.Dispose();
        throw;
      }
    }
    public void Dispose()
    {
      if (sqlConnection != null)
      {
        // Close errors are swallowed so that Dispose still runs.
        try { sqlConnection.Close(); }
        catch { }
        sqlConnection.Dispose();
      }
    }
    public SqlTransaction BeginTransaction()
    {
      return sqlConnection.BeginTransaction();
    }
  }
}
