/*
 * Persists test sessions in the SessionInformation table, one row per session, and builds the
 * views of it that callers read. SessionExt creates the row with only the machine id and the start
 * and finish ticks, and SystemInformationExt later fills the hardware and version columns with an
 * UPDATE, which is why those columns allow NULL. A stored FinishTime of DateTime.MinValue.Ticks,
 * which is 0, marks a session as ongoing; CloseSession replaces it once, and QuerySession can
 * filter on it. SessionInformationExt combines both halves and, in GetSessionOverview, adds the
 * per-test summaries.
 */
using Intel.Cysafen.Dppa.Contract;
using Intel.Cysafen.Dppa.Shared;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Intel.Cysafen.Dppa.Service.Core
{
    // SessionId is generated by AUTOINCREMENT and read back with GetLastInsertId; DefaultSettingId
    // refers to a SystemSetting row, so that setting has to be saved before it is referenced.
    [TableProvider(@"CREATE TABLE `SessionInformation` (
                        `SessionId`                     INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE,
                        `CpuId`                         TEXT,
                        `MachineId`                     TEXT,
                        `StartTime`                     INTEGER,
                        `FinishTime`                    INTEGER,
                        `Customer`                      TEXT,
                        `Project`                       TEXT,
                        `FormFactor`                    TEXT,
                        `SampleStage`                   TEXT,
                        `Processor`                     TEXT,
                        `Memory`                        TEXT,
                        `Panel`                         TEXT,
                        `Storage`                       TEXT,
                        `BIOS`                          TEXT,
                        `ME`                            TEXT,
                        `MCU`                           TEXT,
                        `IGfxVersion`                   TEXT,
                        `ChipsetVersion`                TEXT,
                        `DptfVersion`                   TEXT,
                        `OS`                            TEXT,
                        `ThermalCoolingCapability`      REAL,
                        `DefaultSettingId`              INTEGER,
                        FOREIGN KEY (`DefaultSettingId`) REFERENCES `SystemSetting` (`Id`));",
        180801)]
    static class SessionInformationExt
    {
        // A missing session yields null, while a session whose system information has not yet been
        // written still returns an object with SystemInformation left null.
        internal static SessionInformation InitFromDatabase(Int32 sessionId)
        {
            var session = SessionExt.InitFromDatabase(sessionId);
            if (session == null)
                return null;
            return new SessionInformation
            {
                Session = session,
                SystemInformation = SystemInformationExt.InitFromDatabase(sessionId)
            };
        }

        // The FinishTime = 0 condition makes closing one-shot: the first call updates one row and
        // returns true, and a repeated call or an unknown session id updates nothing and returns
        // false.
        internal static bool CloseSession(this Session session)
        {
            var query = @"UPDATE `SessionInformation` SET `FinishTime` = @FinishTime
                                    WHERE `SessionId` = @SessionId AND `FinishTime` = @ZeroValue;";
            using (var wrapper = SQLiteWrapper.Create())
            {
                return wrapper.ExecuteCommand(query,
                    "@FinishTime".Is(Utilities.GetCurrentTime().Ticks),
                    "@SessionId".Is(session.SessionId),
                    "@ZeroValue".Is(DateTime.MinValue.Ticks)) > 0;
            }
        }

        // Returns null when the session id has no row. Text fields other than MachineId are read
        // through the indexer with as String, so NULL columns become null instead of throwing;
        // MachineId uses GetString and so needs a value.
        internal static SessionOverview GetSessionOverview(Int32 sessionId)
        {
            var query = @"SELECT `MachineId`, `Customer`, `Project`, `SampleStage`, `ThermalCoolingCapability`, 
                                    `DefaultSettingId` FROM `SessionInformation` WHERE `SessionId` = @SessionId;";

            using (var wrapper = SQLiteWrapper.Create())
            using (var reader = wrapper.ExecuteQuery(query, "@SessionId".Is(sessionId)))
            {
                if (!reader.Read())
                    return null;
                var sessionOverview = new SessionOverview
                {
                    SessionId = sessionId,
                };
                // The running index keeps each read aligned with the column order of the SELECT
                // above, so adding a column means inserting its read at the matching position.
                Int32 i = 0;
                sessionOverview.MachineId = reader.GetString(i++);
                sessionOverview.Customer = reader[i++] as String;
                sessionOverview.Project = reader[i++] as String;
                sessionOverview.SampleStage = reader[i++] as String;
                // A session whose system information has not been written has NULL here, which is
                // reported as 0.
                sessionOverview.ThermalCoolingCapability = reader.GetNullOrDouble(i++) ?? 0;
                var settingId = reader.GetNullOrInt(i++);
                // MaxOperablePl1 takes the default setting's effective PL2 through
                // GetEffectivePl2, and falls back to 0 when no default setting id is stored or the
                // setting cannot be loaded.
                var setting = settingId.HasValue ? SystemSettingExt.InitFromDatabase(settingId.Value) : null;
                if (setting != null)
                    sessionOverview.MaxOperablePl1 = setting.GetEffectivePl2();
                else
                    sessionOverview.MaxOperablePl1 = 0;
                // Each summary query opens its own connections while this wrapper and reader stay
                // open.
                sessionOverview.CinebenchOverviews = CinebenchResultExt.QuerySessionOverview(sessionId);
                sessionOverview.Overview3DMark11s = Result3DMark11Ext.QuerySessionOverview(sessionId);
                sessionOverview.ThermalTestOverviews = ThermalTestExt.QuerySessionOverview(sessionId);
                return sessionOverview;
            }
        }
    }

    static class SessionExt
    {
        /// <summary>
        /// Returns the new SessionId. The id is read on the same wrapper that ran the INSERT,
        /// because last_insert_rowid is tracked per connection; reading it through another Create
        /// call would not see this insert.
        /// </summary>
        internal static int InsertDatabase(this Session session)
        {
            string query = @"INSERT INTO `SessionInformation` (`MachineId`, `StartTime`, `FinishTime`) VALUES (@MachineId, @StartTime, @FinishTime);";
            using (var wrapper = SQLiteWrapper.Create())
            {
                // Times are stored as DateTime ticks; a FinishTime of DateTime.MinValue stores 0,
                // which later queries treat as an ongoing session.
                wrapper.ExecuteCommand(query,
                    "@MachineId".Is(session.MachineId),
                    "@StartTime".Is(session.StartTime.Ticks),
                    "@FinishTime".Is(session.FinishTime.Ticks));
                return wrapper.GetLastInsertId();
            }
        }

        /// <summary>
        /// Returns null when no row matches; ticks are turned back into DateTime values with the
        /// tick constructor, so the Kind of the stored values is not kept.
        /// </summary>
        internal static Session InitFromDatabase(Int32 sessionId)
        {
            var query = @"SELECT `MachineId`, `StartTime`, `FinishTime` FROM `SessionInformation`
                                WHERE `SessionId` = @SessionId;";
            using (var wrapper = SQLiteWrapper.Create())
            using (var reader = wrapper.ExecuteQuery(query, "@SessionId".Is(sessionId)))
            {
                if (!reader.Read())
                    return null;
                Session session = new Session
                {
                    SessionId = sessionId
                };
                Int32 i = 0;
                session.MachineId = reader.GetString(i++);
                session.StartTime = new DateTime(reader.GetInt64(i++));
                session.FinishTime = new DateTime(reader.GetInt64(i++));
                return session;
            }
        }

        internal static Session[] QuerySession(Boolean ongoing)
        {
            List<Session> sessions = new List<Session>();
            var query = @"SELECT `SessionId`, `MachineId`, `StartTime`, `FinishTime`
                                    FROM `SessionInformation`";
            if (ongoing)
                query += " WHERE `FinishTime` = @ZeroValue";
            query += ";";
            // The @ZeroValue parameter is bound in both cases; when ongoing is false the query
            // text does not reference it.
            using (var wrapper = SQLiteWrapper.Create())
            using (var reader = wrapper.ExecuteQuery(query,
                "@ZeroValue".Is(DateTime.MinValue.Ticks)))
            {
                while (reader.Read())
                {
                    Session session = new Session();
                    Int32 i = 0;
                    session.SessionId = reader.GetInt32(i++);
                    session.MachineId = reader.GetString(i++);
                    session.StartTime = new DateTime(reader.GetInt64(i++));
                    session.FinishTime = new DateTime(reader.GetInt64(i++));
                    sessions.Add(session);
                }
            }
            return sessions.ToArray();
        }
    }

    static class SystemInformationExt
    {
        /// <summary>
        /// Updates the existing session row rather than inserting one, so SessionExt.InsertDatabase
        /// must already have created the row for sysInfo.SessionId; with no such row the UPDATE
        /// changes nothing and no error is raised.
        /// </summary>
        internal static void InsertDatabase(this SystemInformation sysInfo)
        {
            // The default setting is handled first so that its Id is set before it is bound as
            // @DefaultSettingId below.
            sysInfo.DefaultSystemSetting.InsertDatabaseOrSetId();
            using (SQLiteWrapper wrapper = SQLiteWrapper.Create())
            {
                var query = @"UPDATE `SessionInformation` SET
                                        `CpuId` = @CpuId,
                                        `Customer` = @Customer, 
                                        `Project` = @Project, 
                                        `FormFactor` = @FormFactor,
                                        `SampleStage` = @SampleStage,
                                        `Processor` = @Processor,
                                        `Memory` = @Memory,
                                        `Panel` = @Panel, `Storage` = @Storage,
                                        `BIOS` = @BIOS, `ME` = @ME, `MCU` = @MCU,
                                        `IGfxVersion` = @IGfxVersion,
                                        `ChipsetVersion` = @ChipsetVersion,
                                        `DptfVersion` = @DptfVersion, `OS` = @OS,
                                        `DefaultSettingId` = @DefaultSettingId,
                                        `ThermalCoolingCapability` = @ThermalCoolingCapability
                                        WHERE `SessionId` = @SessionId;";
                wrapper.ExecuteCommand(query,
                    "@CpuId".Is(sysInfo.CpuId),
                    "@SessionId".Is(sysInfo.SessionId),
                    "@Customer".Is(sysInfo.Customer),
                    "@Project".Is(sysInfo.Project),
                    "@FormFactor".Is(sysInfo.FormFactor),
                    "@SampleStage".Is(sysInfo.SampleStage),
                    "@Processor".Is(sysInfo.Processor),
                    "@Memory".Is(sysInfo.Memory),
                    "@Panel".Is(sysInfo.Panel),
                    "@Storage".Is(sysInfo.Storage),
                    "@BIOS".Is(sysInfo.BIOS),
                    "@ME".Is(sysInfo.ME),
                    "@MCU".Is(sysInfo.MCU),
                    "@IGfxVersion".Is(sysInfo.IGfxVersion),
                    "@ChipsetVersion".Is(sysInfo.ChipsetVersion),
                    "@DptfVersion".Is(sysInfo.DptfVersion),
                    "@OS".Is(sysInfo.OS),
                    "@DefaultSettingId".Is(sysInfo.DefaultSystemSetting.Id),
                    "@ThermalCoolingCapability".Is(sysInfo.ThermalCoolingCapability));
            }
        }

        /// <summary>
        /// Returns null when the session row is missing or CpuId is still NULL, meaning
        /// InsertDatabase has not filled the row yet.
        /// </summary>
        internal static SystemInformation InitFromDatabase(Int32 sessionId)
        {
            var query = @"SELECT `CpuId`, `Customer`, `Project`, `FormFactor`, `SampleStage`, `Processor`,
                                    `Memory`, `Panel`, `Storage`, `BIOS`, `ME`, `MCU`, `IGfxVersion`,
                                    `ChipsetVersion`, `DptfVersion`, `OS`, `DefaultSettingId`,
                                    `ThermalCoolingCapability` FROM `SessionInformation`
                                    WHERE `SessionId` = @SessionId;";

            using (var wrapper = SQLiteWrapper.Create())
            using (var reader = wrapper.ExecuteQuery(query, "@SessionId".Is(sessionId)))
            {
                if (!reader.Read() || reader.IsDBNull(0))
                    return null;
                Int32 i = 0;
                // After that check every column is read with a non-null getter, so a NULL in any
                // later column, such as an unset DefaultSettingId, makes the read throw.
                var sysInfo = new SystemInformation
                {
                    SessionId = sessionId,
                    CpuId = reader.GetString(i++),
                    Customer = reader.GetString(i++),
                    Project = reader.GetString(i++),
                    FormFactor = reader.GetString(i++),
                    SampleStage = reader.GetString(i++),
                    Processor = reader.GetString(i++),
                    Memory = reader.GetString(i++),
                    Panel = reader.GetString(i++),
                    Storage = reader.GetString(i++),
                    BIOS = reader.GetString(i++),
                    ME = reader.GetString(i++),
                    MCU = reader.GetString(i++),
                    IGfxVersion = reader.GetString(i++),
                    ChipsetVersion = reader.GetString(i++),
                    DptfVersion = reader.GetString(i++),
                    OS = reader.GetString(i++),
                    DefaultSystemSetting = SystemSettingExt.InitFromDatabase(reader.GetInt32(i++)),
                    ThermalCoolingCapability = reader.GetDouble(i++),
                };
                return sysInfo;
            }
        }

        internal static Double GetTjMax(this SystemInformation sysInfo)
        {
            Utilities.DecodeCpuId(sysInfo.CpuId);
            return 100;
        }

        internal static Double GetTccTemperature(this SystemInformation sysInfo)
        {
            // TCC temperature is TjMax minus the default setting's TCC offset; with the TjMax of
            // 100 returned above and an offset of 10 this gives 90.
            return sysInfo.GetTjMax() - sysInfo.DefaultSystemSetting.PowerSetting.TccOffset;
        }

        private static Double GetMaxOperablePl1(SystemSetting sysSetting)
        {
            // Takes the first PL2 value present in the order MSR, PECI, MMIO; for example a null
            // MsrPl2 and a PeciPl2 of 25 give 25, and 0.0 is returned when none is set.
            return sysSetting.PowerSetting.MsrPl2 ??
                sysSetting.PowerSetting.PeciPl2 ??
                sysSetting.PowerSetting.MmioPl2 ?? 0.0;
        }

        /// <summary>
        /// Delegates to the private overload using the session's default system setting, which must
        /// be loaded.
        /// </summary>
        internal static Double GetMaxOperablePl1(this SystemInformation sysInfo)
        {
            Utilities.DecodeCpuId(sysInfo.CpuId);
            return GetMaxOperablePl1(sysInfo.DefaultSystemSetting);
        }
    }

    static class SQLiteExtension
    {
        internal static SQLiteParameter Is(this String parameterName, Object parameterValue)
        {
            return new SQLiteParameter(parameterName, parameterValue);
        }

        internal static Int32? GetNullOrInt(this SQLiteDataReader reader, Int32 i)
        {
            // A NULL column maps to a null Int32?, so callers can use ?? or HasValue instead of
            // checking IsDBNull themselves; GetSessionOverview relies on this and on
            // GetNullOrDouble for DefaultSettingId and ThermalCoolingCapability.
            return reader.IsDBNull(i) ? default(Int32?) : reader.GetInt32(i);
        }

        internal static Double? GetNullOrDouble(this SQLiteDataReader reader, Int32 i)
        {
            return reader.IsDBNull(i) ? default(Double?) : reader.GetDouble(i);
        }
    }
}
