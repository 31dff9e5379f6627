/*
 * Keeps a static registry of SQLite database paths with optional passwords, and opens one
 * connection per SQLiteWrapper instance created from a registry index. Callers register a database
 * once with InitializeDatabase, then create a wrapper inside a using block, run parameterized
 * queries or commands on its connection, and dispose the wrapper to close that connection.
 * TableProviderAttribute carries the CREATE TABLE text, revision and dependent types for classes
 * that own a table.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Intel.Cysafen.Dppa.Service.Core
{
    class SQLiteWrapper : IDisposable
    {
        /// <summary>
        /// Registration order defines the index that InitializeDatabase returns and Create accepts;
        /// entries are never removed, and the same path may be registered more than once under
        /// different indexes.
        /// </summary>
        private static List<KeyValuePair<string, byte[]>> Databases =
            new List<KeyValuePair<string, byte[]>>();

        /// <summary>
        /// Returns the new entry's position, so the first registration gets 0, which is the index
        /// Create uses by default.
        /// </summary>
        internal static Int32 InitializeDatabase(string dbPath, byte[] obfPwd = null)
        {
            Databases.Add(new KeyValuePair<string, byte[]>(dbPath, obfPwd));
            return Databases.Count - 1;
        }

        /// <summary>
        /// An index that was never registered makes the list indexer throw
        /// ArgumentOutOfRangeException before any connection is opened.
        /// </summary>
        internal static SQLiteWrapper Create(Int32 index = 0)
        {
            var database = Databases[index];
            return new SQLiteWrapper(database.Key, database.Value);
        }

        private byte[] ObfPwd;
        private string DbPath;
        private SQLiteConnection Connection;
        private bool disposedValue;

        private string GetConnectionString()
        {
            // For a path of data.db this yields Data Source=data.db;Foreign Keys=True;Journal
            // Mode=Wal;, so every connection enforces foreign keys, which SQLite only does per
            // connection, and uses write-ahead logging.
            string ConnectionString = string.Format("Data Source={0};Foreign Keys=True;Journal Mode=Wal;", DbPath);
            if (ObfPwd != null)
                ConnectionString += string.Format("Password={0};", ObfPwd);
            return ConnectionString;
        }

        private SQLiteWrapper(string dbPath, byte[] obfPwd)
        {
            DbPath = dbPath;
            ObfPwd = obfPwd;
            // The connection is opened in the constructor, so every Create call costs a new open
            // connection that stays open until Dispose.
            Connection = new SQLiteConnection(GetConnectionString());
            Connection.Open();
        }

        private static SQLiteDataReader ExecuteQuery(SQLiteConnection connection, String query, params SQLiteParameter[] parameters)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = query;
                // Parameters are bound by name, so each name passed in must match a placeholder
                // such as @SettingId in the query text.
                foreach (var parameter in parameters)
                    command.Parameters.Add(parameter);
                return command.ExecuteReader();
            }
        }

        internal SQLiteDataReader ExecuteQuery(String queryFormat, params SQLiteParameter[] parameters)
        {
            return ExecuteQuery(Connection, queryFormat, parameters);
        }

        private static Int32 ExecuteCommand(SQLiteConnection connection, String command, params SQLiteParameter[] parameters)
        {
            
            using (var sqliteCommand = connection.CreateCommand())
            {
                sqliteCommand.CommandText = command;
                foreach (var parameter in parameters)
                    sqliteCommand.Parameters.Add(parameter);
                return sqliteCommand.ExecuteNonQuery();
            }
        }

        internal int ExecuteCommand(string commandFormat, params SQLiteParameter[] parameters)
        {
            return ExecuteCommand(Connection, commandFormat, parameters);
        }

        /// <summary>
        /// last_insert_rowid reports the most recent insert on this wrapper's own connection, so it
        /// must be called on the same instance that ran the INSERT.
        /// </summary>
        internal Int32 GetLastInsertId()
        {
            using (var reader = ExecuteQuery("SELECT last_insert_rowid();"))
            {
                reader.Read();
                return reader.GetInt32(0);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls harmless; only the first one closes and
            // disposes the connection.
            if (!disposedValue)
            {
                if (disposing)
                {
                    Connection.Close();
                    Connection.Dispose();
                }
                Connection = null;
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    class TableProviderAttribute : Attribute
    {
        internal string CreateTableCommand { get; private set; }
        internal Int32 Revision { get; private set; }
        /// <summary>
        /// Lists the extension classes whose tables this table references, such as SystemSettingExt
        /// for a SystemSetting foreign key.
        /// </summary>
        internal Type[] Dependence { get; private set; }

        internal TableProviderAttribute(string createTableCommand, Int32 revision,
            params Type[] dependence)
        {
            CreateTableCommand = createTableCommand;
            Revision = revision;
            Dependence = dependence;
        }
    }
}
