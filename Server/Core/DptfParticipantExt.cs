/*
 * Stores and loads DptfParticipant records in a table keyed by the owning setting id and the
 * participant id. Each method opens its own wrapper on the default database, binds values by name
 * through the Is extension, and maps rows with FromReader, which advances the reader by one row
 * per call.
 */
using Intel.Cysafen.Dppa.Contract;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Intel.Cysafen.Dppa.Service.Core
{
    /// <summary>
    /// WITHOUT ROWID makes the (SettingId, Id) pair the storage key, so inserting the same
    /// participant id twice under one setting fails with a constraint error; SettingId must name an
    /// existing SystemSetting row because foreign keys are enabled on every connection.
    /// </summary>
    [TableProvider(@"CREATE TABLE `DptfParticipant` (
                        `SettingId`     INTEGER NOT NULL,
                        `Id`            INTEGER NOT NULL,
                        `Name`          TEXT NOT NULL,
                        `AcpiScope`     TEXT NOT NULL,
                        PRIMARY KEY(`SettingId`, `Id`),
                        FOREIGN KEY(`SettingId`) REFERENCES `SystemSetting` (`Id`)
                    ) WITHOUT ROWID;", 161106, typeof(SystemSettingExt))]
    static class DptfParticipantExt
    {
        internal static void InsertDatabase(this DptfParticipant participant, int settingId)
        {
            using (var wrapper = SQLiteWrapper.Create())
            {
                string query = @"INSERT INTO `DptfParticipant` (
                                        `SettingId`, `Id`, `Name`, `AcpiScope`) VALUES (
                                        @SettingId, @Id, @Name, @AcpiScope);";
                wrapper.ExecuteCommand(query,
                    "@SettingId".Is(settingId),
                    "@Id".Is(participant.Id),
                    "@Name".Is(participant.Name),
                    "@AcpiScope".Is(participant.AcpiScope));
            }
        }

        /// <summary>
        /// Returns null once the reader is exhausted, which both lookups rely on; the column order
        /// Id, Name, AcpiScope must match the SELECT lists below.
        /// </summary>
        private static DptfParticipant FromReader(SQLiteDataReader reader)
        {
            if (!reader.Read())
                return null;
            return new DptfParticipant(reader.GetInt32(0), reader.GetString(1), reader.GetString(2));
        }

        internal static DptfParticipant[] InitFromDatabase(int settingId)
        {
            var list = new List<DptfParticipant>();
            using (var wrapper = SQLiteWrapper.Create())
            {
                var query = @"SELECT `Id`, `Name`, `AcpiScope` FROM `DptfParticipant`
                                        WHERE `SettingId` = @SettingId";
                using (var reader = wrapper.ExecuteQuery(query, "@SettingId".Is(settingId)))
                {
                    // Reading continues until FromReader returns null, so a setting with no
                    // participants yields an empty array rather than null.
                    var participant = FromReader(reader);
                    while (participant != null)
                    {
                        list.Add(participant);
                        participant = FromReader(reader);
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// The composite key allows at most one matching row; null means no participant with that
        /// id exists under the setting.
        /// </summary>
        internal static DptfParticipant InitFromDatabase(int settingId, int participantId)
        {
            using (var wrapper = SQLiteWrapper.Create())
            {
                var query = @"SELECT `Id`, `Name`, `AcpiScope` FROM `DptfParticipant`
                                        WHERE `SettingId` = @SettingId AND `Id` = @Id;";
                using (var reader = wrapper.ExecuteQuery(query,
                    "@SettingId".Is(settingId),
                    "@Id".Is(participantId)))
                {
                    return DptfParticipantExt.FromReader(reader);
                }
            }
        }
    }
}
