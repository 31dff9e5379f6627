/*
 * Stores Cinebench runs in two tables: one CinebenchResult row per run holds the compressed raw
 * log, and one CinebenchScore row per loop score points back to it. Storing a run takes two calls
 * in order. InsertRaw creates the row with only the blob and returns its Id, and InsertDatabase
 * then fills SessionId and SettingId on the row with that Id and appends the scores.
 * InitFromDatabase rebuilds a full result from both tables, and QuerySessionOverview summarizes a
 * session's runs with their loop counts. Every method opens its own SQLiteWrapper and disposes it
 * before returning.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

using Intel.Cysafen.Dppa.Contract;

namespace Intel.Cysafen.Dppa.Service.Core
{
    /// <summary>
    /// The attribute lists SessionInformationExt and SystemSettingExt as dependencies, so their
    /// tables are created before these and the foreign keys have targets.
    /// </summary>
    [TableProvider(@"CREATE TABLE `CinebenchResult` (
                        `Id`                INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE,
                        `SessionId`         INTEGER,
                        `SettingId`         INTEGER,
                        `CompressedRaw`     BLOB,
                        FOREIGN KEY (`SessionId`) REFERENCES `SessionInformation` (`SessionId`),
                        FOREIGN KEY (`SettingId`) REFERENCES `SystemSetting` (`Id`));
                     CREATE TABLE `CinebenchScore` (
                        `Id`                INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE,
                        `ResultId`          INTEGER NOT NULL,
                        `Score`             REAL,
                        FOREIGN KEY (`ResultId`) REFERENCES `CinebenchResult` (`Id`));",
                        161119,
                        typeof(SessionInformationExt), typeof(SystemSettingExt))]
    internal static class CinebenchResultExt
    {
        /// <summary>
        /// SessionId and SettingId stay NULL until InsertDatabase runs, and the returned Id must be
        /// put into CinebenchResult.Id before that call. GetLastInsertId is read on the same
        /// connection as the insert, so it gives this row's Id.
        /// </summary>
        internal static int InsertRaw(byte[] rawData)
        {
            using (SQLiteWrapper sql = SQLiteWrapper.Create())
            {
                string command = "INSERT INTO `CinebenchResult` (`CompressedRaw`) VALUES (@CompressedRaw);";
                sql.ExecuteCommand(command, SQLiteExtension.Is("@CompressedRaw", rawData));
                return sql.GetLastInsertId();
            }
        }

        internal static void InsertDatabase(this CinebenchResult result)
        {
            // The setting is stored, or its existing row is found, first, so that SystemSetting.Id
            // is set before it is written into SettingId below.
            result.SystemSetting.InsertDatabaseOrSetId();

            using (SQLiteWrapper sql = SQLiteWrapper.Create())
            {
                string command = @"UPDATE `CinebenchResult` SET 
                                    `SessionId` = @SessionId,
                                    `SettingId` = @SettingId
                                    WHERE `Id` = @Id;";
                sql.ExecuteCommand(command,
                    SQLiteExtension.Is("@Id", result.Id),
                    SQLiteExtension.Is("@SessionId", result.SessionId),
                    SQLiteExtension.Is("@SettingId", result.SystemSetting.Id));

                command = @"INSERT INTO `CinebenchScore` (
                                `ResultId`, `Score`) VALUES (
                                @ResultId, @Score);";
                // Writes one score row per entry in Scores; an empty list leaves the run with no
                // scores.
                for (int i = 0; i < result.Scores.Count; i++)
                {
                    sql.ExecuteCommand(command,
                        SQLiteExtension.Is("@ResultId", result.Id),
                        SQLiteExtension.Is("@Score", result.Scores[i].Value)
                        );
                }
            }
        }

        /// <summary>
        /// Returns null when no CinebenchResult row has the given Id. Both SessionId and SettingId
        /// are read as integers, so the row is expected to have been completed by InsertDatabase.
        /// </summary>
        internal static CinebenchResult InitFromDatabase(int cinebenchResultId)
        {
            using (SQLiteWrapper sql = SQLiteWrapper.Create())
            {
                CinebenchResult result;

                string command = "SELECT `SessionId`, `SettingId` FROM `CinebenchResult` WHERE `Id` = @Id;";
                using (SQLiteDataReader reader = sql.ExecuteQuery(command, SQLiteExtension.Is("@Id", cinebenchResultId)))
                {
                    if (!reader.Read())
                        return null;

                    result = new CinebenchResult();

                    result.Id = cinebenchResultId;
                    int index = 0;
                    result.SessionId = reader.GetInt32(index++);
                    result.SystemSetting = SystemSettingExt.InitFromDatabase(reader.GetInt32(index++));
                }

                command = "SELECT `Score` FROM `CinebenchScore` WHERE `ResultId` = @ResultId;";
                using (SQLiteDataReader reader = sql.ExecuteQuery(command, SQLiteExtension.Is("@ResultId", cinebenchResultId)))
                {
                    while (reader.Read())
                    {
                        CinebenchResult.Score score = new CinebenchResult.Score();
                        int index = 0;
                        score.Value = reader.GetDouble(index++);
                        result.Scores.Add(score);
                    }
                }

                return result;
            }
        }

        internal static CinebenchOverview[] QuerySessionOverview(int sessionId)
        {
            // The inner join leaves out any run that has no CinebenchScore rows. For a run with
            // three score rows, COUNT yields 3, which becomes Loop.
            string command = @"SELECT `CinebenchResult`.`Id`, `CinebenchResult`.`SettingId`, COUNT(`CinebenchScore`.`Id`)
                                    FROM `CinebenchResult`, `CinebenchScore`
                                    WHERE `CinebenchResult`.`SessionId` = @SessionId
                                    AND `CinebenchResult`.`Id` = `CinebenchScore`.`ResultId`
                                    GROUP BY `CinebenchResult`.`Id`;";
            using (SQLiteWrapper sql = SQLiteWrapper.Create())
            {
                using (SQLiteDataReader reader = sql.ExecuteQuery(command, SQLiteExtension.Is("@SessionId", sessionId)))
                {
                    List<CinebenchOverview> results = new List<CinebenchOverview>();
                    while (reader.Read())
                    {
                        CinebenchOverview result = new CinebenchOverview();
                        int index = 0;
                        result.Id = reader.GetInt32(index++);
                        SystemSetting setting = SystemSettingExt.InitFromDatabase(reader.GetInt32(index++));
                        // When SystemSettingExt.InitFromDatabase returns null, Setting is left
                        // null instead of calling GetOverview.
                        result.Setting = (setting == null) ? null : setting.GetOverview();
                        result.Loop = reader.GetInt32(index++);
                        results.Add(result);
                    }
                    return results.ToArray();
                }
            }
        }
    }
}
