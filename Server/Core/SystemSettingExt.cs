/*
 * Stores and reloads SystemSetting records in the SQLite SystemSetting table and derives power
 * figures from them. InitFromDatabase reads one row by Id and then asks DptfParticipantExt and
 * DptfPsvtSettingExt for the child records stored under that same Id. InsertDatabaseOrSetId
 * searches for a stored row with the same session and values and reuses its Id on a match.
 * Otherwise it inserts the row first and the child records after it, because the children need the
 * new Id. The remaining methods take the lower of the MSR and MMIO limits as the effective PL1 or
 * PL2, then compare it with the DPTF minimum and with measured workload power.
 */
using System;
using System.Data.SQLite;

using Intel.Cysafen.Dppa.Contract;

namespace Intel.Cysafen.Dppa.Service.Core
{
    /// <summary>
    /// Schema for the table this class reads and writes. SessionId must name a row in
    /// SessionInformation, and SessionInformationExt is the type passed with the schema. Every
    /// value column apart from Id and SessionId is declared nullable.
    /// </summary>
    [TableProvider(@"CREATE TABLE `SystemSetting` (
                        `Id`            INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE,
                        `SessionId`     INTEGER NOT NULL,
                        `MsrPl1`        REAL,
                        `MsrTau`        REAL,
                        `MsrPl2`        REAL,
                        `MmioPl1`       REAL,
                        `MmioTau`       REAL,
                        `MmioPl2`	    REAL,
                        `PeciPl1`	    REAL,
                        `PeciTau`	    REAL,
                        `PeciPl2`	    REAL,
                        `TccOffset`     REAL,
                        `DptfMinPl1`	REAL,
                        `DptfMaxPl1`	REAL,
                        `FanSpeed`      INTEGER,
                        FOREIGN KEY (`SessionId`) REFERENCES `SessionInformation` (`SessionId`)
                    );", 161119, new Type[] { typeof(SessionInformationExt) })]
    static class SystemSettingExt
    {
        // Returns null when no row has the given Id. Otherwise it builds a new SystemSetting from
        // the row, then loads its participants and PSVT settings with further calls that use the
        // same Id.
        internal static SystemSetting InitFromDatabase(int settingId)
        {
            using (var helper = SQLiteWrapper.Create())
            {
                string queryString = @"SELECT `SessionId`, `MsrPl1`, `MsrTau`, `MsrPl2`, `MmioPl1`, `MmioTau`, `MmioPl2`,
                                `PeciPl1`, `PeciTau`, `PeciPl2`, `TccOffset`, `DptfMinPl1`, `DptfMaxPl1`, `FanSpeed`
                                FROM `SystemSetting` WHERE `Id` = @Id;";

                using (var reader = helper.ExecuteQuery(queryString, "@Id".Is(settingId)))
                {
                    if (reader.Read())
                    {
                        var systemSetting = new SystemSetting();

                        // Columns are read by position, so each assignment below must stay in the
                        // same order as the SELECT column list. iKey runs from 0 (SessionId) to 13
                        // (FanSpeed).
                        int iKey = 0;
                        // Id is not in the SELECT list; it comes from the argument.
                        systemSetting.Id = settingId;
                        systemSetting.SessionId = reader.GetInt32(iKey++);
                        systemSetting.PowerSetting.MsrPl1 = reader.GetNullOrDouble(iKey++);
                        systemSetting.PowerSetting.MsrTau = reader.GetNullOrDouble(iKey++);
                        systemSetting.PowerSetting.MsrPl2 = reader.GetNullOrDouble(iKey++);
                        systemSetting.PowerSetting.MmioPl1 = reader.GetNullOrDouble(iKey++);
                        systemSetting.PowerSetting.MmioTau = reader.GetNullOrDouble(iKey++);
                        systemSetting.PowerSetting.MmioPl2 = reader.GetNullOrDouble(iKey++);
                        systemSetting.PowerSetting.PeciPl1 = reader.GetNullOrDouble(iKey++);
                        systemSetting.PowerSetting.PeciTau = reader.GetNullOrDouble(iKey++);
                        systemSetting.PowerSetting.PeciPl2 = reader.GetNullOrDouble(iKey++);
                        // TccOffset is read with GetDouble rather than the nullable helper, and
                        // InsertDatabaseOrSetId also matches it by plain equality.
                        systemSetting.PowerSetting.TccOffset = reader.GetDouble(iKey++);
                        systemSetting.DptfSetting.MinPl1 = reader.GetNullOrDouble(iKey++);
                        systemSetting.DptfSetting.MaxPl1 = reader.GetNullOrDouble(iKey++);
                        systemSetting.FanSpeed = reader.GetNullOrInt(iKey++);

                        // Child records are fetched by the setting's Id and appended to the
                        // collections the new SystemSetting already holds.
                        var participants = DptfParticipantExt.InitFromDatabase(settingId);
                        foreach (var participant in participants)
                        {
                            systemSetting.DptfSetting.Participants.Add(participant);
                        }

                        var psvtSettings = DptfPsvtSettingExt.InitFromDatabase(settingId);
                        foreach (var psvtSetting in psvtSettings)
                        {
                            systemSetting.DptfSetting.PsvtSettings.Add(psvtSetting);
                        }
                        return systemSetting;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }

        // Private insert path, called only from InsertDatabaseOrSetId when no matching row was
        // found. It writes the parent row, captures its new Id, then writes each participant and
        // PSVT setting with that Id. The children must come after GetLastInsertId because they
        // carry the parent's key.
        static void InsertDatabase(this SystemSetting sysSetting)
        {
            using (var helper = SQLiteWrapper.Create())
            {

                string insertString = @"INSERT INTO `SystemSetting` (`SessionId`, 
                                        `MsrPl1`, `MsrTau`, `MsrPl2`,
                                        `MmioPl1`, `MmioTau`, `MmioPl2`,
                                        `PeciPl1`, `PeciTau`, `PeciPl2`, `TccOffset`,
                                        `DptfMinPl1`, `DptfMaxPl1`, `FanSpeed`) VALUES (
                                        @SessionId, @MsrPl1, @MsrTau, @MsrPl2,
                                        @MmioPl1, @MmioTau, @MmioPl2,
                                        @PeciPl1, @PeciTau, @PeciPl2, @TccOffset,
                                        @DptfMinPl1, @DptfMaxPl1, @FanSpeed);";
                helper.ExecuteCommand(insertString,
                            "@SessionId".Is(sysSetting.SessionId),
                            "@MsrPl1".Is(sysSetting.PowerSetting.MsrPl1),
                            "@MsrTau".Is(sysSetting.PowerSetting.MsrTau),
                            "@MsrPl2".Is(sysSetting.PowerSetting.MsrPl2),
                            "@MmioPl1".Is(sysSetting.PowerSetting.MmioPl1),
                            "@MmioTau".Is(sysSetting.PowerSetting.MmioTau),
                            "@MmioPl2".Is(sysSetting.PowerSetting.MmioPl2),
                            "@PeciPl1".Is(sysSetting.PowerSetting.PeciPl1),
                            "@PeciTau".Is(sysSetting.PowerSetting.PeciTau),
                            "@PeciPl2".Is(sysSetting.PowerSetting.PeciPl2),
                            "@TccOffset".Is(sysSetting.PowerSetting.TccOffset),
                            "@DptfMinPl1".Is(sysSetting.DptfSetting.MinPl1),
                            "@DptfMaxPl1".Is(sysSetting.DptfSetting.MaxPl1),
                            "@FanSpeed".Is(sysSetting.FanSpeed));
                // Read on the same helper that ran the INSERT and before it is disposed; this
                // overwrites any Id the object already held.
                sysSetting.Id = helper.GetLastInsertId();
            }

            // Each child is written with the parent's freshly assigned Id.
            foreach (var participant in sysSetting.DptfSetting.Participants)
            {
                participant.InsertDatabase(sysSetting.Id);
            }

            foreach (var psvtSetting in sysSetting.DptfSetting.PsvtSettings)
            {
                psvtSetting.InsertDatabase(sysSetting.Id);
            }
        }

        // Deduplicates settings. If a stored row for the same session carries identical values,
        // sysSetting.Id is set to that row's Id and nothing is written; otherwise the setting and
        // its children are inserted. Either way sysSetting.Id is set when this returns.
        internal static void InsertDatabaseOrSetId(this SystemSetting sysSetting)
        {
            bool exists = false;
            using (var helper = SQLiteWrapper.Create())
            {
                string queryString = @"SELECT `Id` FROM `SystemSetting` WHERE `SessionId` = @SessionId";
                // A nullable column needs its own branch because in SQL a comparison with NULL is
                // never true, so `MsrPl1` = NULL would match no row. A null property therefore
                // becomes IS NULL. For example, MsrPl1 = 15 with MmioPl1 = null yields ... AND
                // `MsrPl1` = @MsrPl1 ... AND `MmioPl1` IS NULL.
                queryString += " AND " + (sysSetting.PowerSetting.MsrPl1.HasValue ? "`MsrPl1` = @MsrPl1" : "`MsrPl1` IS NULL");
                queryString += " AND " + (sysSetting.PowerSetting.MsrTau.HasValue ? "`MsrTau` = @MsrTau" : "`MsrTau` IS NULL");
                queryString += " AND " + (sysSetting.PowerSetting.MsrPl2.HasValue ? "`MsrPl2` = @MsrPl2" : "`MsrPl2` IS NULL");
                queryString += " AND " + (sysSetting.PowerSetting.MmioPl1.HasValue ? "`MmioPl1` = @MmioPl1" : "`MmioPl1` IS NULL");
                queryString += " AND " + (sysSetting.PowerSetting.MmioTau.HasValue ? "`MmioTau` = @MmioTau" : "`MmioTau` IS NULL");
                queryString += " AND " + (sysSetting.PowerSetting.MmioPl2.HasValue ? "`MmioPl2` = @MmioPl2" : "`MmioPl2` IS NULL");
                queryString += " AND " + (sysSetting.PowerSetting.PeciPl1.HasValue ? "`PeciPl1` = @PeciPl1" : "`PeciPl1` IS NULL");
                queryString += " AND " + (sysSetting.PowerSetting.PeciTau.HasValue ? "`PeciTau` = @PeciTau" : "`PeciTau` IS NULL");
                queryString += " AND " + (sysSetting.PowerSetting.PeciPl2.HasValue ? "`PeciPl2` = @PeciPl2" : "`PeciPl2` IS NULL");
                // TccOffset has no IS NULL branch and is always compared by value.
                queryString += " AND `TccOffset` = @TccOffset";
                queryString += " AND " + (sysSetting.DptfSetting.MinPl1.HasValue ? "`DptfMinPl1` = @DptfMinPl1" : "`DptfMinPl1` IS NULL");
                queryString += " AND " + (sysSetting.DptfSetting.MaxPl1.HasValue ? "`DptfMaxPl1` = @DptfMaxPl1" : "`DptfMaxPl1` IS NULL");
                queryString += " AND " + (sysSetting.FanSpeed.HasValue ? "`FanSpeed` = @FanSpeed" : "`FanSpeed` IS NULL");
                queryString += ";";

                // All fourteen parameters are bound whatever the text contains, including those
                // whose placeholder was replaced by IS NULL.
                using (var reader = helper.ExecuteQuery(queryString,
                            "@SessionId".Is(sysSetting.SessionId),
                            "@MsrPl1".Is(sysSetting.PowerSetting.MsrPl1),
                            "@MsrTau".Is(sysSetting.PowerSetting.MsrTau),
                            "@MsrPl2".Is(sysSetting.PowerSetting.MsrPl2),
                            "@MmioPl1".Is(sysSetting.PowerSetting.MmioPl1),
                            "@MmioTau".Is(sysSetting.PowerSetting.MmioTau),
                            "@MmioPl2".Is(sysSetting.PowerSetting.MmioPl2),
                            "@PeciPl1".Is(sysSetting.PowerSetting.PeciPl1),
                            "@PeciTau".Is(sysSetting.PowerSetting.PeciTau),
                            "@PeciPl2".Is(sysSetting.PowerSetting.PeciPl2),
                            "@TccOffset".Is(sysSetting.PowerSetting.TccOffset),
                            "@DptfMinPl1".Is(sysSetting.DptfSetting.MinPl1),
                            "@DptfMaxPl1".Is(sysSetting.DptfSetting.MaxPl1),
                            "@FanSpeed".Is(sysSetting.FanSpeed)))
                {
                    // Several rows can pass the column filter. Each candidate is loaded in full,
                    // with its children, and compared with == against sysSetting. The first one
                    // for which that holds supplies the Id, and any rows after it are not read.
                    while (reader.Read())
                    {
                        int dbId = reader.GetInt32(0);
                        var dbSetting = InitFromDatabase(dbId);
                        if (dbSetting != null && dbSetting == sysSetting)
                        {
                            exists = true;
                            sysSetting.Id = dbSetting.Id;
                            break;
                        }
                    }
                }
            }
            // Still false when the query returned no rows or no candidate passed the comparison.
            if (!exists)
            {
                InsertDatabase(sysSetting);
            }
        }

        // Effective PL1 is the lower of the MSR and MMIO limits, with a missing limit treated as
        // Double.MaxValue so the other one wins. For example, MsrPl1 = 25 with MmioPl1 = 15 gives
        // 15, MsrPl1 = 25 with MmioPl1 = null gives 25, and both null gives Double.MaxValue.
        internal static double GetEffectivePl1(this SystemSetting sysSetting)
        {
            double msrPl1 = sysSetting.PowerSetting.MsrPl1 ?? Double.MaxValue;
            double mmioPl1 = sysSetting.PowerSetting.MmioPl1 ?? Double.MaxValue;
            return msrPl1 > mmioPl1 ? mmioPl1 : msrPl1;
        }

        // Same rule as GetEffectivePl1 applied to the PL2 pair; for example, MsrPl2 = null with
        // MmioPl2 = 40 gives 40.
        internal static double GetEffectivePl2(this SystemSetting sysSetting)
        {
            double msrPl2 = sysSetting.PowerSetting.MsrPl2 ?? Double.MaxValue;
            double mmioPl2 = sysSetting.PowerSetting.MmioPl2 ?? Double.MaxValue;
            return msrPl2 > mmioPl2 ? mmioPl2 : msrPl2;
        }

        // True only when the DPTF minimum PL1 is strictly below the effective PL1. For example,
        // MinPl1 = 10 against an effective PL1 of 15 gives true, while MinPl1 = 15 gives false. A
        // null MinPl1 becomes Double.MaxValue, which is never below PL1, so it gives false.
        internal static bool IsDptfEffective(this SystemSetting sysSetting)
        {
            double pl1 = sysSetting.GetEffectivePl1();
            return (sysSetting.DptfSetting.MinPl1 ?? Double.MaxValue) < pl1;
        }

        // Reduces a full setting to the two figures an overview carries, both computed by the
        // methods above.
        internal static SystemSettingOverview GetOverview(this SystemSetting sysSetting)
        {
            return new SystemSettingOverview
            {
                Pl1 = sysSetting.GetEffectivePl1(),
                DptfIsEffective = sysSetting.IsDptfEffective()
            };
        }

        // A measured power passes when it lies within AppData.PowerPerformanceDifferenceThreshold
        // of the baseline on either side, bounds included. For example, baseline 15 and target
        // 14.2 differ by 0.8, so they pass only if the threshold is at least 0.8.
        static bool CheckPower(double baseline, double target)
        {
            return Math.Abs(baseline - target) <= AppData.PowerPerformanceDifferenceThreshold;
        }

        // Overload for overviews, which already hold the effective PL1 in Pl1.
        internal static bool CheckPower(this SystemSettingOverview sysSetting, double avgWorkloadPower)
        {
            return CheckPower(sysSetting.Pl1, avgWorkloadPower);
        }

        // Overload for full settings that computes the effective PL1 first. A setting with neither
        // MSR nor MMIO PL1 is therefore compared against Double.MaxValue.
        internal static bool CheckPower(this SystemSetting sysSetting, double avgWorkloadPower)
        {
            return CheckPower(sysSetting.GetEffectivePl1(), avgWorkloadPower);
        }
    }

}
