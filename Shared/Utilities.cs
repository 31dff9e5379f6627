/*
 * Static helpers for CPU platform detection, time, deflate compression, file and folder placement,
 * and file writing with access rules. GetCpuId reads the processor signature through WMI.
 * DecodeCpuId takes its last eight hex digits, splits out type, family, model and stepping, and
 * maps known combinations to CpuPlatform members. IsSupportedPlatform compares the result with the
 * members whose PlatformInfoAttribute is marked supported. The path helpers pick unused random
 * names or a writable storage folder, and WriteToFile appends bytes, giving new files Modify
 * rights for the local Users group and refusing existing reparse points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.AccessControl;
using System.Text;
using Intel.Cysafen.Dppa.Contract;
using Microsoft.Win32;

namespace Intel.Cysafen.Dppa.Shared
{
    public static class Utilities
    {
        /// <summary>
        /// Reads the attribute from the enum field with the same name. Returns null when that
        /// member has no attribute.
        /// </summary>
        private static PlatformInfoAttribute PlatformInfo(this CpuPlatform platform)
        {
            var type = platform.GetType();
            var name = Enum.GetName(type, platform);
            var memInfo = type.GetField(name);
            return memInfo?.GetCustomAttribute<PlatformInfoAttribute>();
        }

        /// <summary>
        /// Every CpuPlatform member must carry PlatformInfoAttribute, because Supported is read
        /// without a null check.
        /// </summary>
        public static CpuPlatform[] GetAllSupportedPlatform()
        {
            List<CpuPlatform> supportedList = new List<CpuPlatform>();
            foreach (CpuPlatform platform in Enum.GetValues(typeof (CpuPlatform)))
            {
                if (platform.PlatformInfo().Supported)
                {
                    supportedList.Add(platform);
                }
            }

            return supportedList.ToArray();
        }

        /// <summary>
        /// Unknown or undecodable ids decode to 0, which matches only if a zero-valued member is in
        /// the list.
        /// </summary>
        public static bool IsSupportedPlatform(string cpuId, CpuPlatform[] allSupportedPlatform)
        {
            var platform = DecodeCpuId(cpuId);
            foreach (var supportedPlatform in allSupportedPlatform)
            {
                if (platform == supportedPlatform)
                {
                    return true;
                }
            }

            return false;
        }

        public static string DisplayName(this CpuPlatform value)
        {
            var info = value.PlatformInfo();
            if (info != null)
            {
                return info.DisplayName;
            }

            // Members without the attribute display as an empty string.
            return "";
        }

        public static DateTime GetCurrentTime()
        {
            // UTC is the shared time base for log entries. GetLocalTime converts a value when
            // local time is needed.
            return DateTime.UtcNow;
        }

        public static DateTime GetLocalTime(DateTime time)
        {
            return time.ToLocalTime();
        }

        /// <summary>
        /// Produces raw deflate data with no gzip or zlib header. Decompressed reverses it.
        /// </summary>
        public static byte[] Compress(byte[] decompressed)
        {
            using (MemoryStream compressedStream = new MemoryStream())
            {
                using (MemoryStream decompressedStream = new MemoryStream(decompressed))
                {
                    using (DeflateStream compressor = new DeflateStream(compressedStream, CompressionLevel.Optimal))
                    {
                        decompressedStream.CopyTo(compressor);
                        // Closing the compressor flushes its final block. ToArray still works on a
                        // closed MemoryStream, so the returned bytes are complete.
                        compressor.Close();
                        compressedStream.Close();
                        return compressedStream.ToArray();
                    }
                }
            }
        }

        public static byte[] Decompressed(byte[] compressed)
        {
            using (MemoryStream decompressedStream = new MemoryStream())
            {
                using (MemoryStream compressedStream = new MemoryStream(compressed))
                {
                    using (DeflateStream decompressor = new DeflateStream(compressedStream, CompressionMode.Decompress))
                    {
                        decompressor.CopyTo(decompressedStream);
                        return decompressedStream.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// fileExt is added after a dot, so pass it without one. Example: "csv" gives the temp
        /// folder plus a random eight-character name and ".csv".
        /// </summary>
        public static string GenTempFilePath(string fileExt)
        {
            var dir = Path.GetTempPath();
            string filePath;
            string fileTitle;
            do
            {
                fileTitle = Path.GetFileNameWithoutExtension(Path.GetRandomFileName());
                filePath = Path.Combine(dir, fileTitle + "." + fileExt);
            } while (Directory.GetFiles(dir, fileTitle + "*").Length != 0);
            // The loop retries while any file in the folder starts with the random title, whatever
            // its extension. The file itself is not created.
            return filePath;
        }

        public static string GenTatFilePath(string fileExt, string tatType)
        {
            // The folder is the user's documents folder plus "iTAT" and tatType, created if it is
            // missing.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "iTAT", tatType);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            string filePath;
            string fileTitle;
            do
            {
                fileTitle = Path.GetFileNameWithoutExtension(Path.GetRandomFileName());
                filePath = Path.Combine(dir, fileTitle + "." + fileExt);
            } while (Directory.GetFiles(dir, fileTitle + "*").Length != 0);
            return filePath;
        }

        /// <summary>
        /// Returns the machine-wide application data folder, or the per-user one when creating the
        /// shared folder is denied. Returns null if neither exists afterwards.
        /// </summary>
        public static string GenStorageFolder()
        {
            var commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var storageFolder = Path.Combine(commonAppDataPath, "Intel", "Intel(R) Dynamic Tuning",
                "tools", "DPPA");
            // Try to create folder
            if (!Directory.Exists(storageFolder))
            {
                // Only access denial is swallowed here; other CreateDirectory errors go to the
                // caller.
                try
                {
                    Directory.CreateDirectory(storageFolder);
                }
                catch (UnauthorizedAccessException)
                {
                }
                // The folder is checked again instead of relying on the create call having
                // succeeded.
                if (!Directory.Exists(storageFolder))
                {
                    // Fall back
                    var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    storageFolder = Path.Combine(appDataPath, "Intel", "Intel(R) Dynamic Tuning",
                        "tools", "DPPA");
                    if (!Directory.Exists(storageFolder))
                    {
                        // In the fallback, creation errors are not caught and reach the caller.
                        Directory.CreateDirectory(storageFolder);
                    }

                    if (!Directory.Exists(storageFolder))
                    {
                        return null;
                    }
                }
            }

            return storageFolder;
        }

        public static void GrantAccessRight(String path)
        {
            // Grant access right to local users
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            // Adds an Allow rule giving the local "Users" group Modify rights. This is skipped on
            // non-NT platforms.
            FileSecurity fileSecurity = File.GetAccessControl(path);
            fileSecurity.AddAccessRule(new FileSystemAccessRule("Users", FileSystemRights.Modify, AccessControlType.Allow));
            File.SetAccessControl(path, fileSecurity);
        }

        public static void WriteToFile(string path, string content)
        {
            // Encoding.Default depends on the runtime and system settings, so the bytes written
            // for the same text can differ between machines.
            var encode = Encoding.Default;
            var buffer = encode.GetBytes(content);
            WriteToFile(path, buffer);
        }

        public static void WriteToFile(string path, byte[] buffer)
        {
            // Only new files get the access rule. Existing files are checked for being a reparse
            // point instead, and every write appends.
            if (!File.Exists(path))
            {
                File.Create(path).Close();
                GrantAccessRight(path);
            }
            else
            {
                if (IsSymbolic(path))
                {
                    throw new ArgumentException("Symbolic check failed: " + path);
                }
            }

            // FileMode.Append writes at the end, so earlier content is kept.
            using (var fileStream = File.Open(path, FileMode.Append))
            {
                fileStream.Write(buffer, 0, buffer.Length);
                fileStream.Flush();
                fileStream.Close();
            }
        }

        public static string GetCpuId()
        {
            // Queries the WMI Win32_Processor class. Returns the first ProcessorId of at least
            // eight characters, or null when none has that many.
            using (var mc = new ManagementClass("Win32_Processor"))
            {
                var objs = mc.GetInstances();
                foreach (var mo in objs)
                {
                    var id = (string) mo["ProcessorId"];
                    if (id?.Length >= 8)
                    {
                        return id;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// ORs together every CpuPlatform member that shares a set bit with bits. A zero-valued
        /// member never matches.
        /// </summary>
        private static CpuPlatform GetCpuPlatformFromBits(ulong bits)
        {
            var platform = (CpuPlatform) 0;
            foreach (var x in Enum.GetValues(typeof (CpuPlatform)).Cast<CpuPlatform>())
            {
                if ((bits & (ulong) x) != 0)
                {
                    platform |= x;
                }
            }

            return platform;
        }

        /// <summary>
        /// Any failure yields 0 instead of an exception. This covers null input, a string shorter
        /// than eight characters and a suffix that is not hex.
        /// </summary>
        public static CpuPlatform DecodeCpuId(string cpuIdStr)
        {
            if (cpuIdStr == null)
            {
                return 0;
            }

            uint cpuId;
            try
            {
                // Only the last eight characters are parsed as hex, giving the 32-bit processor
                // signature.
                cpuId = Convert.ToUInt32(cpuIdStr.Substring(cpuIdStr.Length - 8), 16);
            }
            catch (Exception)
            {
                return 0;
            }

            uint type, family, model, stepping;
            DecodeCpuId(cpuId, out type, out family, out model, out stepping);
            // Checks run in order and the first match wins. Model and stepping must both match, so
            // an unlisted stepping of a listed model yields 0.
            if (type == 0 && family == 6 && stepping == 0)
            {
                if (model == 0x8C)
                {
                    // Tiger Lake UP3/UP4
                    return CpuPlatform.TGLUP3UP4;
                }

                if (model == 0x8D)
                {
                    // Tiger Lake H
                    return CpuPlatform.TGLH;
                }
            }

            if (type == 0 && family == 6 && model == 0xA5 && stepping == 0x02)
            {
                return CpuPlatform.CMLH;
            }

            if (type == 0 && family == 6 && model == 0xA6 && (stepping == 0 || stepping == 1))
            {
                return CpuPlatform.CMLU6;
            }

            if (type == 0 && family == 6 && model == 0x8E && stepping == 0x0C)
            {
                return CpuPlatform.CMLU4U2;
            }

            if (type == 0 && family == 6 && model == 0x7E && (stepping == 0x01 || stepping == 0x02 || stepping == 0x04 || stepping == 0x05))
            {
                return CpuPlatform.ICL;
            }

            if (type == 0 && family == 6 && model == 0x8E && stepping == 0x0B)
            {
                return CpuPlatform.WHL;
            }

            if (type == 0 && family == 6 && model == 0x9E)
            {
                if (stepping == 0x0A || stepping == 0x0D)
                {
                    // Coffee Lake / Whiskey Lake H45/U42
                    return CpuPlatform.CFL;
                }
            }

            if (type == 0 && family == 6 && model == 0x8E && stepping == 0x0A)
            {
                return CpuPlatform.KBLR;
            }

            if (type == 0 && family == 6 && model == 0x9E && stepping == 0x09)
            {
                // Kaby Lake G41
                return CpuPlatform.KBLHS;
            }

            if (type == 0 && family == 6 && model == 0x8E && stepping == 0x09)
            {
                // Kaby Lake R U22/23E
                return CpuPlatform.KBLYU;
            }

            // 0 means no recognised platform.
            return 0;
        }

        public static string GetMachineId()
        {
            // Opening the view that matches the OS bitness stops a 32-bit process from being
            // redirected to the WOW64 view of HKLM\SOFTWARE.
            var registryView = (Environment.Is64BitOperatingSystem) ? RegistryView.Registry64 : RegistryView.Registry32;
            var regCrypto = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView).OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
            return (string)regCrypto.GetValue("MachineGuid");
        }

        /// <summary>
        /// Splits the signature into bit fields: stepping in bits 0-3, model in bits 4-7, family in
        /// bits 8-11 and type in bits 12-13, with the extended model (bits 16-19) and extended
        /// family (bits 20-27) added in. Example: 0x000806C0 gives type 0, family 6, model 0x80 +
        /// 0xC = 0x8C and stepping 0, which DecodeCpuId maps to TGLUP3UP4.
        /// </summary>
        private static void DecodeCpuId(uint input, out uint cpuType, out uint family, out uint model, out uint stepping)
        {
            cpuType = (input & 0x00003000) >> 12;
            family = (((input & 0x0ff00000) >> 16) + ((input & 0x00000f00) >> 8));
            model = (((input & 0x000f0000) >> 12) + ((input & 0x000000f0) >> 4));
            stepping = (input & 0x0000000F);
        }

        public static bool IsSymbolic(string path)
        {
            FileInfo pathInfo = new FileInfo(path);
            // True for any reparse point, including symbolic links and junctions.
            return pathInfo.Attributes.HasFlag(FileAttributes.ReparsePoint);
        }
    }
}
