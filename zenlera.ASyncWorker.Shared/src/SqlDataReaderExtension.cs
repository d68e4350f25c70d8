/*
 * Typed getters that read a named column of the current row of a SqlDataReader and map DBNull to
 * null. These overloads take a column name, so they do not clash with the reader's own
 * ordinal-based GetByte, GetString and so on. Each one unboxes the value directly, so the column's
 * runtime type must match exactly: an int column read through GetInt64 throws InvalidCastException
 * rather than widening.
 */
using System;
using System.Data.SqlClient;

namespace zenlera.ASyncWorker.Shared
{
    public static class SqlDataReaderExtension
    {
        public static byte? GetByte(this SqlDataReader _reader, string _columnName)
        {
            // The column is looked up twice, once for the DBNull test and once for the cast; an
            // unknown name throws IndexOutOfRangeException.
            return _reader[_columnName] is DBNull ? null : (byte?)_reader[_columnName];
        }
        public static string GetString(this SqlDataReader _reader, string _columnName)
        {
            return _reader[_columnName] is DBNull ? null : (string)_reader[_columnName];
        }
        public static bool? GetBoolean(this SqlDataReader _reader, string _columnName)
        {
            return _reader[_columnName] is DBNull ? null : (bool?)_reader[_columnName];
        }
        public static short? GetInt16(this SqlDataReader _reader, string _columnName)
        {
            return _reader[_columnName] is DBNull ? null : (short?)_reader[_columnName];
        }
        public static int? GetInt32(this SqlDataReader _reader, string _columnName)
        {
            return _reader[_columnName] is DBNull ? null : (int?)_reader[_columnName];
        }
        public static long? GetInt64(this SqlDataReader _reader, string _columnName)
        {
            return _reader[_columnName] is DBNull ? null : (long?)_reader[_columnName];
        }
        /// <summary>
        /// SQL money and smallmoney arrive as decimal, so this is the same unboxing as GetDecimal.
        /// </summary>
        public static decimal? GetMoney(this SqlDataReader _reader, string _columnName)
        {
            return _reader[_columnName] is DBNull ? null : (decimal?)_reader[_columnName];
        }
        public static decimal? GetDecimal(this SqlDataReader _reader, string _columnName)
        {
            return _reader[_columnName] is DBNull ? null : (decimal?)_reader[_columnName];
        }
        public static DateTime? GetDateTime(this SqlDataReader _reader, string _columnName)
        {
            // date, datetime, datetime2 and smalldatetime columns arrive as DateTime; a
            // datetimeoffset column does not pass this cast.
            return _reader[_columnName] is DBNull ? null : (DateTime?)_reader[_columnName];
        }
        public static Guid? GetGuid(this SqlDataReader _reader, string _columnName)
        {
            return _reader[_columnName] is DBNull ? null : (Guid?)_reader[_columnName];
        }
        public static double? GetDouble(this SqlDataReader _reader, string _columnName)
        {
            // A SQL float column arrives as double, but a real column arrives as float and fails
            // this cast.
            return _reader[_columnName] is DBNull ? null : (double?)_reader[_columnName];
        }
    }
}
