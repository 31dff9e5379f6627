/*
 * Records one service call per row. ExecutionRecord holds the session, the function name, the
 * result code, the start time and the duration, and InsertDatabase writes it into the
 * ExecutionRecord table.
 */
using System;
using System.Data.SQLite;

using Intel.Cysafen.Dppa.Contract;

namespace Intel.Cysafen.Dppa.Service.Core
{
    class ExecutionRecord
    {
        internal int SessionId { get; set; }
        internal string Function { get; set; }
        internal DppaServiceError ResultCode { get; set; }
        internal DateTime BeginTime { get; set; }
        internal TimeSpan Duration { get; set; }
    }

    [TableProvider(@"CREATE TABLE `ExecutionRecord` (
                        `Id`            INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE,
                        `SessionId`     INTEGER NOT NULL,
                        `Function`      TEXT NOT NULL,
                        `ResultCode`    INTEGER NOT NULL,
                        `BeginTime`     INTEGER NOT NULL,
                        `Duration`      INTEGER NOT NULL);",
    161124)]
    internal static class ExecutionRecordExt
    {
        /// <summary>
        /// Each insert opens and disposes its own SQLiteWrapper. BeginTime and Duration are stored
        /// as tick counts, so reading them back needs new DateTime(ticks) and new TimeSpan(ticks).
        /// For example, a 1.5-second Duration is stored as 15000000.
        /// </summary>
        internal static void InsertDatabase(this ExecutionRecord record)
        {
            string command = @"INSERT INTO `ExecutionRecord` (
                                    `SessionId`, `Function`, `ResultCode`, 
                                    `BeginTime`, `Duration`) VALUES (
                                    @SessionId, @Function, @ResultCode,
                                    @BeginTime, @Duration);";
            using (SQLiteWrapper sql = SQLiteWrapper.Create())
            {
                sql.ExecuteCommand(command,
                    SQLiteExtension.Is("@SessionId", record.SessionId),
                    SQLiteExtension.Is("@Function", record.Function),
                    SQLiteExtension.Is("@ResultCode", record.ResultCode),
                    SQLiteExtension.Is("@BeginTime", record.BeginTime.Ticks),
                    SQLiteExtension.Is("@Duration", record.Duration.Ticks));
            }
        }
    }
}
