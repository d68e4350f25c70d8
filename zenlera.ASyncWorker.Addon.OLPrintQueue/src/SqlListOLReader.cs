/*
 * Runs a text command on the Mandant's main connection and turns each result row into a T. The
 * command starts with empty text, so a caller sets Command's text before calling GetList.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace zenlera.ASyncWorker.Addon.OLPrintQueue
{
    using Sagede.OfficeLine.Data;
    using Sagede.OfficeLine.Engine;

    [DebuggerStepThrough]
    public class SqlListOLReader<T> : IDisposable where T : new()
    {
        public IGenericCommand Command { get; set; }

        public SqlListOLReader(Mandant _Mandant)
        {
            // A null Mandant is rejected with ArgumentException rather than failing on the
            // connection lookup below.
            if (_Mandant == null) throw new ArgumentException("Mandant darf nicht NULL sein!");

            Command = _Mandant.MainDevice.GenericConnection.CreateCommand(GenericCommandType.Text, string.Empty, false);
        }

        public List<T> GetList()
        {
            var returnList = new List<T>();

            using (var reader = Command.ExecuteReader())
            {
                while (reader.Read())
                    returnList.Add((T)Activator.CreateInstance(typeof(T), reader));
            }
            return returnList;
        }

        public void Dispose()
        {
            // Only drops the reference; the command object itself is not disposed here.
            Command = null;
        }
    }
}
