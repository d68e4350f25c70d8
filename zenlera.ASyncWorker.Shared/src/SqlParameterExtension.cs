/*
 * Converts null to DBNull when assigning parameter values, and reads a varbinary column as a byte
 * array with DBNull mapped to null.
 */
using System;
using System.Data.SqlClient;

namespace zenlera.ASyncWorker.Shared
{
    public static class SqlParameterExtension
    {
    public static void SetValue(this SqlParameter _param, object _obj)
    {
      _param.Value = _obj == null ? DBNull.Value : _obj;
    }
    public static byte[] GetBytes(this SqlDataReader _Reader, string _ColumnName)
    {
      return _Reader[_ColumnName] is DBNull ? null : (byte[])_Reader[_ColumnName];
    }
  }
}
