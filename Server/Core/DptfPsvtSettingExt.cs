/*
 * Saves and loads PSVT entries, each linking a source and a destination participant of one system
 * setting with sample period, passive temperature and step size values. Participants are stored
 * only by id; loading resolves each id back to a full DptfParticipant through DptfParticipantExt,
 * so the participants must already be saved under the same setting.
 */
using Intel.Cysafen.Dppa.Contract;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Intel.Cysafen.Dppa.Service.Core
{
    /// <summary>
    /// Id is generated by AUTOINCREMENT, so identical entries can be stored more than once under
    /// one setting.
    /// </summary>
    [TableProvider(@"CREATE TABLE `DptfPsvtSetting` (
                        `Id`            INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE,
                        `SettingId`     INTEGER NOT NULL,
                        `Source`        INTEGER NOT NULL,
                        `Destination`   INTEGER NOT NULL,
                        `SamplePeriod`  REAL NOT NULL,
                        `PassiveTemp`   REAL NOT NULL,
                        `StepSize`      REAL NOT NULL,
                        FOREIGN KEY(`SettingId`) REFERENCES `SystemSetting` (`Id`)
                    );", 161122, typeof(SystemSettingExt))]
    static class DptfPsvtSettingExt
    {
        internal static void InsertDatabase(this DptfPsvtSetting psvt, int settingId)
        {
            using (var wrapper = SQLiteWrapper.Create())
            {
                string query = @"INSERT INTO `DptfPsvtSetting` (
                                        `SettingId`, `Source`, `Destination`,
                                        `SamplePeriod`, `PassiveTemp`, `StepSize`) VALUES (
                                        @SettingId, @Source, @Destination,
                                        @SamplePeriod, @PassiveTemp, @StepSize);";
                // A null Source or Destination becomes a null parameter value, which the NOT NULL
                // columns reject, so the insert throws instead of storing a partial row.
                wrapper.ExecuteCommand(query,
                    "@SettingId".Is(settingId),
                    "@Source".Is(psvt.Source?.Id),
                    "@Destination".Is(psvt.Destination?.Id),
                    "@SamplePeriod".Is(psvt.SamplePeriod),
                    "@PassiveTemp".Is(psvt.PassiveTemp),
                    "@StepSize".Is(psvt.StepSize));
            }
        }

        internal static DptfPsvtSetting[] InitFromDatabase(int settingId)
        {
            var list = new List<DptfPsvtSetting>();
            using (var wrapper = SQLiteWrapper.Create())
            {
                var query = @"SELECT `Source`, `Destination`, `SamplePeriod`, `PassiveTemp`, `StepSize`
                                        FROM `DptfPsvtSetting` WHERE `SettingId` = @SettingId;";
                using (var reader = wrapper.ExecuteQuery(query, "@SettingId".Is(settingId)))
                {
                    // Rows come back in no guaranteed order because the query has no ORDER BY.
                    while (reader.Read())
                    {
                        var psvt = new DptfPsvtSetting();
                        // Each lookup opens a further connection while this reader is still open;
                        // an id with no matching participant leaves Source or Destination null.
                        psvt.Source = DptfParticipantExt.InitFromDatabase(settingId, reader.GetInt32(0));
                        psvt.Destination = DptfParticipantExt.InitFromDatabase(settingId, reader.GetInt32(1));
                        psvt.SamplePeriod = reader.GetDouble(2);
                        psvt.PassiveTemp = reader.GetDouble(3);
                        psvt.StepSize = reader.GetDouble(4);
                        list.Add(psvt);
                    }
                }
            }
            return list.ToArray();
        }
    }
}
