/*
 * Writes each log entry as a row of the Log table. It uses one SQLite connection that is opened in
 * the constructor and held until Dispose.
 */
using System;
using System.Data.SQLite;

using Intel.Cysafen.Dppa.Contract;
using Intel.Cysafen.Dppa.Shared;

namespace Intel.Cysafen.Dppa.Service.Core
{
    [TableProvider(@"CREATE TABLE `Log` (
                        `Id`        INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE,
                        `Time`      INTEGER NOT NULL,
                        `Level`     INTEGER NOT NULL,
                        `Message`   TEXT NOT NULL
                    );",
                    161102)]
    internal class DbLogHandler : IDisposable
    {
        private SQLiteWrapper Db;

        internal DbLogHandler()
        {
            Db = SQLiteWrapper.Create();
        }

        private void InsertLog(DateTime time, LogLevel level, string message)
        {
            string command = @"INSERT INTO `Log` (`Time`, `Level`, `Message`) VALUES (@Time, @Level, @Message);";
            // Time is stored as DateTime ticks and Level as its integer enum value, which matches
            // the INTEGER columns.
            Db.ExecuteCommand(command,
                SQLiteExtension.Is("@Time", time.Ticks),
                SQLiteExtension.Is("@Level", (int)level),
                SQLiteExtension.Is("@Message", message));
        }

        /// <summary>
        /// ServiceMain attaches this method to Logger.LogEvent, so each logged entry becomes one
        /// INSERT on the shared connection.
        /// </summary>
        internal void HandleLog(LogEntry log)
        {
            InsertLog(log.Time, log.Level, log.Message);
        }

        private bool disposedValue = false;
        /// <summary>
        /// The disposedValue guard makes repeated calls release the connection only once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Db.Dispose();
                }
                Db = null;
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
