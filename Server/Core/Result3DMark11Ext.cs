/*
 * Keeps 3DMark11 benchmark results in SQLite in two linked tables: one row per result holding the
 * compressed raw data plus its session and setting, and one score row per entry in the result's
 * Scores list. A result is saved in two steps: InsertRaw creates the row and returns its id, and
 * InsertDatabase later fills in that row's SessionId and SettingId by Id and appends the score
 * rows. InitFromDatabase rebuilds a full result from an id, and QuerySessionOverview summarizes
 * every result of a session along with its number of score rows. Each method opens and disposes
 * its own wrapper from SQLiteWrapper.Create.
 */
using Intel.Cysafen.Dppa.Contract;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Intel.Cysafen.Dppa.Service.Core
{
    /// <summary>
    /// Only Result3DMark11 holds the CompressedRaw blob. Score3DMark11 rows point back to it
    /// through ResultId, and its SessionId and SettingId reference the SessionInformation and
    /// SystemSetting tables.
    /// </summary>
    [TableProvider(
       @"CREATE TABLE `Result3DMark11` (
                        `Id`                    INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE,
                        `SessionId`             INTEGER,
                        `SettingId`             INTEGER,
                        `CompressedRaw`         BLOB,
                        FOREIGN KEY (`SessionId`) REFERENCES `SessionInformation` (`SessionId`),
                        FOREIGN KEY (`SettingId`) REFERENCES `SystemSetting` (`Id`));
                     CREATE TABLE `Score3DMark11` (
                        `Id`                    INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE,
                        `ResultId`              INTEGER NOT NULL,
                        `TotalScore`            INTEGER,
                        `GraphicsScore`         INTEGER,
                        `PhysicsScore`          INTEGER,
                        `CombinedScore`         INTEGER,
                        `GraphicsTest1Fps`      REAL,
                        `GraphicsTest2Fps`      REAL,
                        `GraphicsTest3Fps`      REAL,
                        `GraphicsTest4Fps`      REAL,
                        `PhysicsTestFps`        REAL,
                        `CombinedTestFps`       REAL,
                        FOREIGN KEY (`ResultId`) REFERENCES `Result3DMark11` (`Id`));",
       161119,
       typeof(SessionInformationExt), typeof(SystemSettingExt)
    )]
    internal static class Result3DMark11Ext
    {
        #region Data Insertion
        /// <summary>
        /// The new row has only the blob set, so SessionId and SettingId stay NULL until
        /// InsertDatabase runs for the same Id. The returned id is read through the same wrapper
        /// that ran the insert, so it belongs to this row.
        /// </summary>
        internal static int InsertRaw(byte[] rawData)
        {
            using (var wrapper = SQLiteWrapper.Create())
            {
                String query = @"INSERT INTO `Result3DMark11` (`CompressedRaw`) VALUES (@CompressedRaw);";
                wrapper.ExecuteCommand(query, SQLiteExtension.Is("@CompressedRaw", rawData));
                return wrapper.GetLastInsertId();
            }
        }

        /// <summary>
        /// Expects result.Id to be an id already returned by InsertRaw, because the row is updated
        /// rather than inserted. SystemSetting must be non-null, since it is dereferenced straight
        /// away.
        /// </summary>
        internal static void InsertDatabase(this Result3DMark11 result)
        {
            // Runs before the UPDATE so that SystemSetting.Id holds a usable id when it is written
            // into SettingId.
            result.SystemSetting.InsertDatabaseOrSetId();
            using (var wrapper = SQLiteWrapper.Create())
            {
                String query = @"UPDATE `Result3DMark11` SET
                                        `SessionId` = @SessionId,
                                        `SettingId` = @SettingId
                                        WHERE `Id` = @Id;";
                // If no row has result.Id, the UPDATE changes nothing, yet the score rows below
                // are still inserted with that ResultId.
                wrapper.ExecuteCommand(query,
                    SQLiteExtension.Is("@Id", result.Id),
                    SQLiteExtension.Is("@SessionId", result.SessionId),
                    SQLiteExtension.Is("@SettingId", result.SystemSetting.Id));

                query = @"INSERT INTO `Score3DMark11` (
                                `ResultId`, `TotalScore`, `GraphicsScore`, `PhysicsScore`,
                                `CombinedScore`, `GraphicsTest1Fps`, `GraphicsTest2Fps`,
                                `GraphicsTest3Fps`, `GraphicsTest4Fps`, `PhysicsTestFps`,
                                `CombinedTestFps`) VALUES (
                                @ResultId, @TotalScore, @GraphicsScore, @PhysicsScore,
                                @CombinedScore, @GraphicsTest1Fps, @GraphicsTest2Fps,
                                @GraphicsTest3Fps, @GraphicsTest4Fps, @PhysicsTestFps,
                                @CombinedTestFps);";
                // Every call appends new score rows and never replaces existing ones, so saving
                // the same result twice doubles its scores. An empty Scores list inserts no score
                // rows.
                for (int i = 0; i < result.Scores.Count; i++)
                {
                    wrapper.ExecuteCommand(query,
                        SQLiteExtension.Is("@ResultId", result.Id),
                        SQLiteExtension.Is("@TotalScore", result.Scores[i].TotalScore),
                        SQLiteExtension.Is("@GraphicsScore", result.Scores[i].GraphicsScore),
                        SQLiteExtension.Is("@PhysicsScore", result.Scores[i].PhysicsScore),
                        SQLiteExtension.Is("@CombinedScore", result.Scores[i].CombinedScore),
                        SQLiteExtension.Is("@GraphicsTest1Fps", result.Scores[i].GraphicsTest1Fps),
                        SQLiteExtension.Is("@GraphicsTest2Fps", result.Scores[i].GraphicsTest2Fps),
                        SQLiteExtension.Is("@GraphicsTest3Fps", result.Scores[i].GraphicsTest3Fps),
                        SQLiteExtension.Is("@GraphicsTest4Fps", result.Scores[i].GraphicsTest4Fps),
                        SQLiteExtension.Is("@PhysicsTestFps", result.Scores[i].PhysicsTestFps),
                        SQLiteExtension.Is("@CombinedTestFps", result.Scores[i].CombinedTestFps));
                }
            }
        }

        /// <summary>
        /// Returns null when no Result3DMark11 row has the given id. Otherwise it returns the
        /// session id, the setting loaded through SystemSettingExt, and every score row that
        /// matches the id.
        /// </summary>
        internal static Result3DMark11 InitFromDatabase(int result3DMark11Id)
        {
            using (var wrapper = SQLiteWrapper.Create())
            {
                var result = new Result3DMark11();
                var query = @"SELECT `SessionId`, `SettingId` FROM `Result3DMark11` WHERE `Id` = @Id;";
                using (var reader = wrapper.ExecuteQuery(query,
                    SQLiteExtension.Is("@Id", result3DMark11Id)))
                {
                    // Returns before the score query runs, so a missing result yields null instead
                    // of an object with no scores.
                    if (reader.Read() == false)
                        return null;
                    result.Id = result3DMark11Id;
                    int i = 0;
                    // The column indexes follow the SELECT order, with SessionId at 0 and
                    // SettingId at 1. Any column added to the query must be read in the same
                    // position.
                    result.SessionId = reader.GetInt32(i++);
                    result.SystemSetting = SystemSettingExt.InitFromDatabase(reader.GetInt32(i++));
                }

                // Zero matching score rows leaves Scores empty, and the result is still returned.
                query = @"SELECT `TotalScore`, `GraphicsScore`, `PhysicsScore`, `CombinedScore`,
                                `GraphicsTest1Fps`, `GraphicsTest2Fps`, `GraphicsTest3Fps`, `GraphicsTest4Fps`,
                                `PhysicsTestFps`, `CombinedTestFps` FROM `Score3DMark11` WHERE `ResultId` = @ResultId;";
                using (var reader = wrapper.ExecuteQuery(query,
                    SQLiteExtension.Is("@ResultId", result3DMark11Id)))
                {
                    while (reader.Read())
                    {
                        var score = new Result3DMark11.Score();
                        int i = 0;
                        // Reads ten columns in SELECT order: the four integer scores at 0–3, then
                        // the six fps values at 4–9 as doubles, matching the REAL columns.
                        score.TotalScore = reader.GetInt32(i++);
                        score.GraphicsScore = reader.GetInt32(i++);
                        score.PhysicsScore = reader.GetInt32(i++);
                        score.CombinedScore = reader.GetInt32(i++);
                        score.GraphicsTest1Fps = reader.GetDouble(i++);
                        score.GraphicsTest2Fps = reader.GetDouble(i++);
                        score.GraphicsTest3Fps = reader.GetDouble(i++);
                        score.GraphicsTest4Fps = reader.GetDouble(i++);
                        score.PhysicsTestFps = reader.GetDouble(i++);
                        score.CombinedTestFps = reader.GetDouble(i++);
                        result.Scores.Add(score);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// The inner join with Score3DMark11 leaves out any result that has no score rows, so a
        /// result saved only by InsertRaw never appears here. Loop is the number of score rows: a
        /// result with three score rows gives Loop = 3.
        /// </summary>
        internal static Overview3DMark11[] QuerySessionOverview(int sessionId)
        {
            var query = @"SELECT `Result3DMark11`.`Id`, `Result3DMark11`.`SettingId`, COUNT(`Score3DMark11`.`Id`)
                                    FROM `Result3DMark11`, `Score3DMark11`
                                    WHERE `Result3DMark11`.`SessionId` = @SessionId
                                    AND `Result3DMark11`.`Id` = `Score3DMark11`.`ResultId`
                                    GROUP BY `Result3DMark11`.`Id`;";
            using (var wrapper = SQLiteWrapper.Create())
            using (var reader = wrapper.ExecuteQuery(query,
                SQLiteExtension.Is("@SessionId", sessionId)))
            {
                var overviews = new List<Overview3DMark11>();
                while (reader.Read())
                {
                    var overview = new Overview3DMark11();
                    int i = 0;
                    overview.Id = reader.GetInt32(i++);
                    // Each overview row loads its setting with a separate database lookup. A
                    // missing setting sets Setting to null instead of calling GetOverview.
                    var setting = SystemSettingExt.InitFromDatabase(reader.GetInt32(i++));
                    overview.Setting = setting == null ? null : setting.GetOverview();
                    overview.Loop = reader.GetInt32(i++);
                    overviews.Add(overview);
                }
                // A session with no scored results gives an empty array, never null.
                return overviews.ToArray();
            }
        }

        #endregion
    }
}
