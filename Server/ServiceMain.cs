/*
 * Hosts the DPPA contract over net.tcp on localhost and prepares its SQLite database before it
 * accepts calls. The constructor only creates the logger and a ServiceHost. StartService must then
 * run Initialize, which picks a storage folder and takes the expected schema version from the
 * types that carry TableProviderAttribute. Initialize keeps an existing database whose
 * user_version matches; otherwise it backs the file up and recreates all tables in dependency
 * order. It then attaches database logging and reads the supported platforms. Only after that does
 * StartService install InstanceProvider and open the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Collections.ObjectModel;

using Microsoft.Win32;


using System.Security.Cryptography;
using System.IO;
using System.Threading;
using System.Reflection;

using Intel.Cysafen.Dppa.Contract;
using Intel.Cysafen.Dppa.Service.Core;
using Intel.Cysafen.Dppa.Shared;

using System.Data.SQLite;
using System.Security.AccessControl;
using System.Security.Principal;


namespace Intel.Cysafen.Dppa.Service
{
    public class ServiceMain : IDisposable
    {
        private static readonly string DefaultRegistryPath = "HKEY_CURRENT_USER\\SOFTWARE\\Dynamic Power and Performance Analyzer";
        private string GetRegistryValue(string key)
        {
            return (string)Registry.GetValue(DefaultRegistryPath, key, null);
        }

        private void SetRegistryValue(string key, string value)
        {
            Registry.SetValue(DefaultRegistryPath, key, value);
        }

        /// <summary>
        /// Reads back a value written by SetExecutionTime: 16 bytes in Base64, with the first 8
        /// XORed against the last 8 to recover the tick count. It returns zero when the value is
        /// absent. A malformed string makes FromBase64String throw FormatException.
        /// </summary>
        private TimeSpan GetExecutionTime()
        {
            string encoded = GetRegistryValue("Service Id");
            if (encoded == null)
                return new TimeSpan(0);

            byte[] data = Convert.FromBase64String(encoded);

            for (int i = 0; i < 8; i++)
                data[i] ^= data[i + 8];

            return new TimeSpan(BitConverter.ToInt64(data, 0));
        }

        /// <summary>
        /// XORs the tick bytes with 8 random bytes that are kept in the second half of a 16-byte
        /// buffer. For tick bytes d0..d7 and random bytes r8..r15, slot i holds di^r(i+8), so
        /// GetExecutionTime recovers di by XORing again. The stored text differs on every write,
        /// even for the same value.
        /// </summary>
        private void SetExecutionTime(TimeSpan time)
        {
            byte[] data = BitConverter.GetBytes(time.Ticks);
            byte[] mask = new byte[16];
            new Random().NextBytes(mask);

            for (int i = 0; i < data.Length; i++)
                mask[i] = (byte)(data[i] ^ mask[i + 8]);

            SetRegistryValue("Service Id", Convert.ToBase64String(mask));
        }
        

        public Logger LogHandler { get; private set; }

        internal bool IsRunning { get { return isRunning; } }

        /// <summary>
        /// Stays null until Initialize reaches the logging step, so Dispose checks it before
        /// disposing.
        /// </summary>
        private DbLogHandler DbHandler;

        private DateTime StartTime;

        private CpuPlatform[] AllSupportedPlatform;

        private static int LogChannel = 8888;

        private CancellationTokenSource CancelUpdateExecutionTime = new CancellationTokenSource();

        public ServiceMain()
        {
            LogHandler = Logger.GetInstance(LogChannel);
            DbHandler = null;
            Binding binding;
            Uri uri;
            GetBindingAndUri(out binding, out uri);
            // ServiceCore is given as the service type; once StartService installs
            // InstanceProvider, instances come from that provider.
            Host = new ServiceHost(typeof(ServiceCore), uri);
            Host.AddServiceEndpoint(typeof(IDppaService), binding, uri.AbsoluteUri);
        }

        private void GetBindingAndUri(out Binding binding, out Uri uri)
        {
            binding = DppaContract.GetNonSecureNetTcpBinding();
            uri = new Uri(string.Format("net.tcp://localhost:{0}", AppData.ServicePort));
        }

        private ServiceHost Host;

        private bool isRunning = false;

        /// <summary>
        /// Returns false without opening the host when Initialize fails, so the caller must check
        /// the result before waiting on IsRunning.
        /// </summary>
        public bool StartService()
        {
            if (!Initialize())
            {
                LogHandler.Critical("Failed to initialize service, abort");
                return false;
            }

            // The behavior must be added before Open, because the host applies service behaviors
            // while opening. The constructor cannot add it, since StartTime and the platform list
            // only exist after Initialize.
            Host.Description.Behaviors.Add(new InstanceProvider(LogHandler, StartTime, AllSupportedPlatform, StopService));

            Host.Open();
            isRunning = true;
            LogHandler.Information(string.Format("Service start at {0}, port: {1}", StartTime, AppData.ServicePort));
            return true;
        }

        public void StopService()
        {
            LogHandler.Verbose("Attemp to close service, may take up to a few minutes if there is any exisiting client connection");
            // Close waits for existing client sessions to end, so this call can block for a while.
            Host.Close();
            CancelUpdateExecutionTime.Cancel();
            isRunning = false;
            LogHandler.Information("Service stop at {0}", DateTime.Now);
        }

        /// <summary>
        /// Serves both as the behavior that installs itself on every endpoint and as the factory
        /// that builds a fresh ServiceCore for each instance request. It uses the values captured
        /// at StartService.
        /// </summary>
        private class InstanceProvider : IInstanceProvider, IServiceBehavior
        {
            private DateTime StartTime;
            private Logger Logger;
            private CpuPlatform[] AllSupportedPlatform;
            private Action ShutdownService;
            internal InstanceProvider(Logger logger, DateTime startTime, CpuPlatform[] allSupportedPlatform, Action shutdownService)
            {
                Logger = logger;
                StartTime = startTime;
                AllSupportedPlatform = allSupportedPlatform;
                ShutdownService = shutdownService;
            }
            public object GetInstance(InstanceContext instanceContext)
            { 
                return new ServiceCore(Logger, StartTime, AllSupportedPlatform, ShutdownService);
            }
            public object GetInstance(InstanceContext instanceContext, Message message)
            {
                return GetInstance(instanceContext);
            }
            public void ReleaseInstance(InstanceContext instanceContext, object instance) { }
            public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters) { }
            public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
            {
                foreach (ChannelDispatcherBase cdb in serviceHostBase.ChannelDispatchers)
                {
                    foreach (EndpointDispatcher ed in ((ChannelDispatcher)cdb).Endpoints)
                    {
                        // Setting the instance provider on each endpoint is what sends instance
                        // creation to GetInstance.
                        ed.DispatchRuntime.InstanceProvider = this;
                    }
                }
            }
            public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) { }
        }

        /// <summary>
        /// Runs the start-up steps in a fixed order: folder, database path, schema version, check
        /// or recreate, then logging and platforms. Each failure returns false before DbHandler is
        /// assigned.
        /// </summary>
        private bool Initialize()
        {
            LogHandler.Information("Initialize DPPA service components");

            string path = Utilities.GenStorageFolder();
            if (path == null)
            {
                LogHandler.Verbose("Failed to find writable directory to save database.");
                return false;
            }
            string dbpath = Path.Combine(path, AppData.DatabaseFileName);

            LogHandler.Information("Initiate SQLite database '{0}'", dbpath);
            SQLiteWrapper.InitializeDatabase(dbpath);
            LogHandler.Verbose("Check executable database revision");
            Type[] types = GetTableProviderTypes();
            // The expected version is the largest Revision among the table providers. With
            // revisions 161102, 161119 and 161124 it is 161124. A table change therefore reaches
            // an existing database only when this maximum changes.
            int userVersion = InitiateUserVersion(types);
            LogHandler.Debug("Executable database revision = {0}", userVersion);
            bool recreateCondition = true;
            if (File.Exists(dbpath))
            {
                // A symbolic link in place of the database ends start-up instead of being followed
                // or replaced.
                if (Utilities.IsSymbolic(dbpath))
                {
                    LogHandler.Verbose("Database '{0}' symbolic check failed.", dbpath);
                    return false;
                }
                LogHandler.Verbose("Database '{0}' already exists, check database revision", dbpath);
                // A missing file, a key mismatch reported as NotADb, or a different user_version
                // each leads to recreation.
                if (CheckDatabaseAndUserVersion(userVersion))
                {
                    LogHandler.Verbose("Existing database '{0}' is valid and ready to use", dbpath);
                    recreateCondition = false;
                }
            }


            if (recreateCondition)
            {
                LogHandler.Verbose("Attempt to recreate database");
                // Forcing collection and finalization first lets connections that wait for
                // finalization release the file before it is moved.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // The old file is kept as a numbered backup instead of being deleted.
                RenameExistingDbFile(dbpath);
                if (CreateDatabaseAndTables(types, userVersion))
                    LogHandler.Verbose("Recreate database '{0}' complete successfully", dbpath);
                else
                {
                    LogHandler.Verbose("Recreate database '{0}' failed", dbpath);
                    return false;
                }

                // Access rights are set only on a newly created file; an existing valid file is
                // left as it is.
                Utilities.GrantAccessRight(dbpath);
            }

            LogHandler.Verbose("Attach logging to database");
            // Database logging is attached only after the schema exists, because the handler
            // inserts into the Log table.
            DbHandler = new DbLogHandler();
            LogHandler.LogEvent += DbHandler.HandleLog;

            StartTime = Utilities.GetCurrentTime();
            AllSupportedPlatform = Utilities.GetAllSupportedPlatform();
            if (AllSupportedPlatform.Length > 0)
            {
                StringBuilder platformString = new StringBuilder();
                platformString.Append(Utilities.DisplayName(AllSupportedPlatform[0]));
                for (int i = 1; i < AllSupportedPlatform.Length; i++)
                {
                    platformString.Append(", " + Utilities.DisplayName(AllSupportedPlatform[i]));
                }
                LogHandler.Information(string.Format("DPPA service initialization complete with support for {0}", platformString));
            }
            return true;
        }

        /// <summary>
        /// Reads the first line of the key file, decodes it from Base64 and unprotects it with
        /// DPAPI at machine scope. The resulting characters alternate between a binary part at even
        /// positions and a password at odd positions, followed by eight checksum characters. For a
        /// 20-character string, each part has 6 characters and the checksum takes positions 12 to
        /// 19. The checksum must equal the password's hash code as eight uppercase hex digits.
        /// Returns the binary part protected again, or null on a read, format, decryption or
        /// checksum failure.
        /// </summary>
        private byte[] ExtractDatabasePassword(string keyPath)
        {
            string data;
            using (StreamReader file = new StreamReader(keyPath))
            {
                try
                {
                    data = file.ReadLine();
                }
                catch (IOException)
                {
                    LogHandler.Warning("I/O error occurs when reading DPPA key file '{0}'", keyPath);
                    return null;
                }
            }

            byte[] buffer;
            try
            {
                buffer = Convert.FromBase64String(data);
            }
            catch (FormatException)
            {
                LogHandler.Warning("DPPA key file '{0}' content is invalid or has been altered", keyPath);
                return null;
            }

            try
            {
                buffer = ProtectedData.Unprotect(buffer, null, DataProtectionScope.LocalMachine);
            }
            catch (CryptographicException)
            {
                LogHandler.Warning("DPPA key file '{0}' is invalid or the machine is not authorized", keyPath);
                return null;
            }

            char[] binary, password, checksum, random;
            char[] decrypt = Encoding.Default.GetString(buffer).ToCharArray();
            password = new char[(decrypt.Length - 8) / 2];
            binary = new char[password.Length];
            checksum = new char[8];
            for (int i = 0; i < password.Length; i++)
            {
                binary[i] = decrypt[i * 2];
                password[i] = decrypt[i * 2 + 1];
            }
            for (int i = 0; i < 8; i++)
                checksum[i] = decrypt[password.Length * 2 + i];
            if (((new string(password)).GetHashCode().ToString("X8")) != (new string(checksum)))
            {
                LogHandler.Warning("DPPA key file '{0}' fails integrity check", keyPath);
                return null;
            }

            buffer = ProtectedData.Protect(Encoding.Default.GetBytes(new string(binary)), null, DataProtectionScope.LocalMachine);
            return buffer;
        }

        /// <summary>
        /// Scans every assembly loaded in the current domain, so a provider in an assembly that is
        /// not yet loaded is left out of both the version and the schema.
        /// </summary>
        private Type[] GetTableProviderTypes()
        {
            List<Type> types = new List<Type>();
            Assembly[] allRuntimeAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly fileAssembly in allRuntimeAssemblies)
            {
                Type[] allTypes = fileAssembly.GetTypes();
                foreach (Type type in allTypes)
                {
                    if (type.GetCustomAttribute<TableProviderAttribute>() != null)
                        types.Add(type);
                }
            }
            return types.ToArray();
        }

        private int InitiateUserVersion(Type[] types)
        {
            int userVersion = 0;

            foreach (Type type in types)
            {
                int revision = type.GetCustomAttribute<TableProviderAttribute>().Revision;

                // use the largest revision of all as the current version
                if (revision > userVersion)
                    userVersion = revision;
            }

            return userVersion;
        }

        /// <summary>
        /// Returns false for a database that cannot be opened with the current key or that has
        /// another version. Any other SQLite error propagates out of Initialize.
        /// </summary>
        private bool CheckDatabaseAndUserVersion(int userVersion)
        {
            bool result = false;
            int databaseVersion;
            try
            {
                databaseVersion = GetUserVersion();
            }
            catch (SQLiteException e)
            {
                if (e.ResultCode == SQLiteErrorCode.NotADb)
                {
                    LogHandler.Verbose("Database encryption does not align with the key extracted from key file");
                    return result;
                }
                throw e;
            }
            
            result = (databaseVersion == userVersion);
            if (result)
                LogHandler.Debug("Database version align with executable database revision v.{0}", userVersion);
            else
                LogHandler.Verbose("Database version v.{0} does not align with executable database revision v.{1}", databaseVersion, userVersion);

            return result;
        }

        /// <summary>
        /// A database that has never set user_version reports 0, which never equals a positive
        /// expected revision.
        /// </summary>
        private int GetUserVersion()
        {
            using (SQLiteWrapper sql = SQLiteWrapper.Create())
            {
                using (SQLiteDataReader reader = sql.ExecuteQuery("PRAGMA user_version;"))
                {
                    reader.Read();
                    return reader.GetInt32(0);
                }
            }
        }

        /// <summary>
        /// Picks the first free name in the series dppa.bak1, dppa.bak2 and so on. For 'dppa.db'
        /// with 'dppa.bak1' present, the loop tests dppa.db, then dppa.bak1, then settles on
        /// dppa.bak2. Returns false and moves nothing when the original file does not exist.
        /// </summary>
        private bool RenameExistingDbFile(string path)
        {
            int index = 1;
            string dir = Path.GetDirectoryName(path), name = Path.GetFileName(path);
            while (File.Exists(Path.Combine(dir, name)))
            {
                name = Path.GetFileNameWithoutExtension(name) + string.Format(".bak{0}", index);
                index++;
            }

            if (index > 1)
            {
                LogHandler.Verbose("Renaming existing database '{0}' to '{1}'", path, Path.Combine(dir, name));
                File.Move(path, Path.Combine(dir, name));
            }
            return index > 1;
        }

        /// <summary>
        /// Orders the providers so that each one comes after every type in its Dependence list.
        /// Each pass takes the first remaining entry that has no dependencies, or whose
        /// dependencies are all placed, and removes it. When a pass finds no such entry, the method
        /// returns null; this happens with a cycle or with a dependency that is not among the
        /// providers. For example, CinebenchResultExt waits until SessionInformationExt and
        /// SystemSettingExt are placed.
        /// </summary>
        private Type[] RearrangeBuildOrder(Type[] types)
        {
            List<KeyValuePair<Type, Type[]>> typeTable = new List<KeyValuePair<Type, Type[]>>();
            foreach (Type type in types)
            {
                typeTable.Add(new KeyValuePair<Type, Type[]>(type, type.GetCustomAttribute<TableProviderAttribute>().Dependence));
            }

            Dictionary<Type, int> levelTable = new Dictionary<Type, int>();
            List<Type> newTypes = new List<Type>();
            while (typeTable.Count > 0)
            {
                int index = 0, level = 0;

                for (; index < typeTable.Count; index++)
                {
                    KeyValuePair<Type, Type[]> item = typeTable[index];
                    if (item.Value.Length == 0)
                        break;
                    bool allow = true;
                    foreach (Type type in item.Value)
                    {
                        if (levelTable.ContainsKey(type))
                        {
                            if (level <= levelTable[type])
                                level = levelTable[type] + 1;
                        }
                        else
                        {
                            allow = false;
                            break;
                        }
                    }
                    if (allow)
                        break;
                }
                if (index >= typeTable.Count)
                    return null;

                levelTable.Add(typeTable[index].Key, level);
                newTypes.Add(typeTable[index].Key);
                typeTable.RemoveAt(index);
            }

            return newTypes.ToArray();
        }

        private bool CreateDatabaseAndTables(Type[] types, int userVersion)
        {
            using (SQLiteWrapper sql = SQLiteWrapper.Create())
            {
                // Tables are created in dependency order so that each foreign key refers to a
                // table that already exists.
                Type[] newTypes = RearrangeBuildOrder(types);
                if (newTypes == null)
                {
                    LogHandler.Warning("Cannot resolve the database table dependency.");
                    return false;
                }
                for (int i = 0; i < newTypes.Length; i++)
                {
                    string command = newTypes[i].GetCustomAttribute<TableProviderAttribute>().CreateTableCommand;
                    sql.ExecuteCommand(command);
                    LogHandler.Debug("Create database table provided by type '{0}'", newTypes[i].Name);
                }
                // The version is written only after every table command has run. A start-up
                // interrupted midway therefore leaves a mismatched version and causes recreation
                // on the next start.
                sql.ExecuteCommand(string.Format("PRAGMA user_version = {0};", userVersion));
                LogHandler.Debug("Set database version = v.{0}", userVersion);

                return true;
            }
        }


        private bool disposedValue = false;
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    LogHandler.Dispose();
                    if (DbHandler != null)
                        DbHandler.Dispose();
                }
                LogHandler = null;
                DbHandler = null;
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
