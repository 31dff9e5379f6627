/*
 * Persists thermal test runs in the ThermalTest table in two steps and reads them back. InsertRaw
 * first creates a row holding the compressed raw data, optionally with sensor channels and phase
 * durations, and returns its new Id. InsertDatabase later writes the analysis results into that
 * same row by Id, after making sure the test's SystemSetting is stored. Readers rebuild a
 * ThermalTest or a per-session list of overviews, loading each referenced SystemSetting through
 * SystemSettingExt. The Check methods compare measured values against thresholds from AppData.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace Intel.Cysafen.Dppa.Service.Core
{
    using Intel.Cysafen.Dppa.Contract;

    /// <summary>
    /// SessionId and SettingId are nullable here because a row first exists with only raw data.
    /// SettingId points at SystemSetting, whose extension type is listed with
    /// SessionInformationExt.
    /// </summary>
    [TableProvider(@"CREATE TABLE `ThermalTest` (
                        `Id`                            INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE,
                        `SessionId`                     INTEGER,
                        `SettingId`                     INTEGER,
                        `CompressedRaw`                 BLOB,
                        `PhidgetSkinChannel`            INTEGER,
                        `PhidgetAmbientChannel`         INTEGER,
                        `TestTemperature`               REAL,
                        `IdleSecond`                    INTEGER,
                        `WorkloadSecond`                INTEGER,
                        `AmbientIsStable`               INTEGER,
                        `WorkloadStartIndex`            INTEGER,
                        `HitTcc`                        INTEGER,
                        `WorkloadAveragePower`          REAL,
                        `WorkloadSkinBalanceIndex`      INTEGER,
                        `WorkloadSkinTemperature`       REAL,
                        `PreworkloadSkinTemperature`    REAL,
                        FOREIGN KEY (`SessionId`) REFERENCES `SessionInformation` (`SessionId`),
                        FOREIGN KEY (`SettingId`) REFERENCES `SystemSetting` (`Id`)
                    );", 161121, new Type[] { typeof(SessionInformationExt), typeof(SystemSettingExt) })]
    static class ThermalTestExt
    {
        // Creates a row with only CompressedRaw set; every other column stays NULL until
        // InsertDatabase updates the row. Returns the new row's Id, and InsertDatabase finds the
        // row again only if the ThermalTest's Id equals this value.
        internal static int InsertRaw(byte[] rawData)
        {
            string insertString = @"INSERT INTO `ThermalTest` (`CompressedRaw`) VALUES (@CompressedRaw);";
            using (var helper = SQLiteWrapper.Create())
            {
                helper.ExecuteCommand(insertString, "@CompressedRaw".Is(rawData));
                return helper.GetLastInsertId();
            }
        }

        // Same as the single-argument overload, but also records the skin and ambient channel
        // numbers and the idle and workload durations, which InsertDatabase never writes.
        internal static int InsertRaw(byte[] rawData, int phidgetSkinChannel, int phidgetAmbientChannel, int idleSecond, int workloadSecond)
        {
            string insertString = @"INSERT INTO `ThermalTest` (`CompressedRaw`,
                                    `PhidgetSkinChannel`, `PhidgetAmbientChannel`, `IdleSecond`, `WorkloadSecond`)
                                    VALUES (@CompressedRaw,
                                    @PhidgetSkinChannel, @PhidgetAmbientChannel, @IdleSecond, @WorkloadSecond);";
            using (var helper = SQLiteWrapper.Create())
            {
                helper.ExecuteCommand(insertString,
                    "@CompressedRaw".Is(rawData),
                    "@PhidgetSkinChannel".Is(phidgetSkinChannel),
                    "@PhidgetAmbientChannel".Is(phidgetAmbientChannel),
                    "@IdleSecond".Is(idleSecond),
                    "@WorkloadSecond".Is(workloadSecond));
                return helper.GetLastInsertId();
            }
        }

        // Completes a row created by InsertRaw. InsertDatabaseOrSetId must run first, because it
        // gives thermalTest.SystemSetting the Id written as SettingId; running the UPDATE earlier
        // would write whatever Id the setting held before. If no row has thermalTest.Id, the
        // UPDATE changes nothing and no row is created.
        internal static void InsertDatabase(this ThermalTest thermalTest)
        {
            thermalTest.SystemSetting.InsertDatabaseOrSetId();

            string updateString = @"UPDATE `ThermalTest` SET
                                    `SessionId` = @SessionId,
                                    `SettingId` = @SettingId,
                                    `TestTemperature` = @TestTemperature,
                                    `AmbientIsStable` = @AmbientIsStable,
                                    `WorkloadStartIndex` = @WorkloadStartIndex,
                                    `HitTcc` = @HitTcc,
                                    `WorkloadAveragePower` = @WorkloadAveragePower,
                                    `WorkloadSkinBalanceIndex` = @WorkloadSkinBalanceIndex,
                                    `WorkloadSkinTemperature` = @WorkloadSkinTemperature,
                                    `PreworkloadSkinTemperature` = @PreworkloadSkinTemperature
                                    WHERE `Id` = @Id;";

            using (var helper = SQLiteWrapper.Create())
            {
                helper.ExecuteCommand(updateString,
                    "@SessionId".Is(thermalTest.SessionId),
                    "@SettingId".Is(thermalTest.SystemSetting.Id),
                    "@TestTemperature".Is(thermalTest.TestTemperature),
                    "@AmbientIsStable".Is(thermalTest.AmbientIsStable),
                    "@WorkloadStartIndex".Is(thermalTest.WorkloadStartIndex),
                    "@HitTcc".Is(thermalTest.HitTcc),
                    "@WorkloadAveragePower".Is(thermalTest.WorkloadAveragePower),
                    "@WorkloadSkinBalanceIndex".Is(thermalTest.WorkloadSkinBalanceIndex),
                    "@WorkloadSkinTemperature".Is(thermalTest.WorkloadSkinTemperature),
                    "@PreworkloadSkinTemperature".Is(thermalTest.PreworkloadSkinTemperature),
                    "@Id".Is(thermalTest.Id));
            }
        }

        // Shared column list for the readers below. GetOneThermalTest reads these columns by
        // position, so the two must change together. CompressedRaw, the channels and the durations
        // are left out.
        static string GetSelectString()
        {
            return @"SELECT `Id`, `SessionId`, `SettingId`, `AmbientIsStable`, `WorkloadStartIndex`,
                        `HitTcc`, `WorkloadAveragePower`, `WorkloadSkinBalanceIndex`,
                        `WorkloadSkinTemperature`, `PreworkloadSkinTemperature`, `TestTemperature` FROM `ThermalTest`";
        }

        // Maps the current reader row to a ThermalTest and expects the column order from
        // GetSelectString.
        static ThermalTest GetOneThermalTest(SQLiteDataReader reader)
        {
            var thermalTest = new ThermalTest();

            int iKey = 0;
            thermalTest.Id = reader.GetInt32(iKey++);
            thermalTest.SessionId = reader.GetInt32(iKey++);
            // SettingId sits at position 2 and is consumed here, which puts AmbientIsStable at 3.
            // The setting is loaded through a separate query, and SystemSetting is null if that
            // row does not exist.
            int settingId = reader.GetInt32(iKey++);
            thermalTest.SystemSetting = SystemSettingExt.InitFromDatabase(settingId);
            thermalTest.AmbientIsStable = reader.GetBoolean(iKey++);
            thermalTest.WorkloadStartIndex = reader.GetInt32(iKey++);
            thermalTest.HitTcc = reader.GetBoolean(iKey++);
            thermalTest.WorkloadAveragePower = reader.GetDouble(iKey++);
            thermalTest.WorkloadSkinBalanceIndex = reader.GetInt32(iKey++);
            thermalTest.WorkloadSkinTemperature = reader.GetDouble(iKey++);
            thermalTest.PreworkloadSkinTemperature = reader.GetDouble(iKey++);
            thermalTest.TestTemperature = reader.GetDouble(iKey++);

            return thermalTest;
        }

        // Returns null when no row has the Id; otherwise maps the row with GetOneThermalTest.
        internal static ThermalTest InitFromDatabase(int thermalTestId)
        {
            string queryString = $@"{GetSelectString()} WHERE `Id` = @Id;";
            using (var helper = SQLiteWrapper.Create())
            {
                using (var reader = helper.ExecuteQuery(queryString, "@Id".Is(thermalTestId)))
                {
                    if (!reader.Read())
                    {
                        return null;
                    }
                    else
                    {
                        return GetOneThermalTest(reader);
                    }
                }
            }
        }

        // Builds one overview per test of the session, in the order the query returns them, and
        // returns an empty array when there are none. Each row triggers a further SystemSetting
        // load for its SettingId.
        internal static ThermalTestOverview[] QuerySessionOverview(int sessionId)
        {
            string queryString = @"SELECT `Id`, `SettingId`, `TestTemperature`, `AmbientIsStable`,
                                    `HitTcc`, `WorkloadStartIndex`, `WorkloadAveragePower`
                                    FROM `ThermalTest` WHERE `SessionId` = @SessionId;";
            using (var helper = SQLiteWrapper.Create())
            {
                using (var reader = helper.ExecuteQuery(queryString, "@SessionId".Is(sessionId)))
                {
                    var thermalTestOverviews = new List<ThermalTestOverview>();
                    while (reader.Read())
                    {
                        var thermalTestOverview = new ThermalTestOverview();
                        // Positions follow this method's own SELECT, not GetSelectString: Id 0,
                        // SettingId 1, TestTemperature 2, AmbientIsStable 3, HitTcc 4,
                        // WorkloadStartIndex 5, WorkloadAveragePower 6.
                        int iKey = 0;
                        thermalTestOverview.Id = reader.GetInt32(iKey++);
                        var setting = SystemSettingExt.InitFromDatabase(reader.GetInt32(iKey++));
                        // Setting stays null when no SystemSetting row has that Id.
                        thermalTestOverview.Setting = setting == null ? null : setting.GetOverview();
                        thermalTestOverview.TestTemperature = reader.GetDouble(iKey++);
                        thermalTestOverview.AmbientIsStable = reader.GetBoolean(iKey++);
                        thermalTestOverview.HitTcc = reader.GetBoolean(iKey++);
                        int workloadStartIndex = reader.GetInt32(iKey++);
                        double avgWorkloadPower = reader.GetDouble(iKey++);
                        // Valid only if a workload start was found (index above 0) and either TCC
                        // was hit or the average workload power lies within the threshold of the
                        // setting's PL1. Because of ||, power is not checked when HitTcc is true.
                        // For example, index 0 is invalid regardless, while index 120 with HitTcc
                        // false, Pl1 15 and an average of 14.9 is valid if the threshold is at
                        // least 0.1.
                        thermalTestOverview.Valid = workloadStartIndex > 0 && (thermalTestOverview.HitTcc || thermalTestOverview.Setting.CheckPower(avgWorkloadPower));

                        thermalTestOverviews.Add(thermalTestOverview);
                    }

                    return thermalTestOverviews.ToArray();
                }
            }
        }

        // Compares the test's average workload power against the effective PL1 of its setting.
        internal static bool CheckPower(this ThermalTest thermalTest)
        {
            return thermalTest.SystemSetting.CheckPower(thermalTest.WorkloadAveragePower);
        }

        // Passes when the skin temperature before the workload is within
        // AppData.PreworkloadSkinTemperatureDifferenceThreshold of target, bounds included. For
        // example, 34.6 against 35.0 differs by 0.4.
        internal static bool CheckPreworkloadSkinTemperature(this ThermalTest thermalTest, double target)
        {
            return Math.Abs(thermalTest.PreworkloadSkinTemperature - target) <= AppData.PreworkloadSkinTemperatureDifferenceThreshold;
        }

        // Queries by Id because GetOneThermalTest does not load PhidgetSkinChannel; the value is
        // the one stored by the five-argument InsertRaw.
        internal static int GetPhidgetSkinChannel(this ThermalTest thermalTest)
        {
            string queryString = @"SELECT `PhidgetSkinChannel` FROM `ThermalTest` WHERE `Id` = @Id;";
            using (var helper = SQLiteWrapper.Create())
            {
                using (var reader = helper.ExecuteQuery(queryString, "@Id".Is(thermalTest.Id)))
                {
                    reader.Read();
                    return reader.GetInt32(0);
                }
            }
        }
    }
}
