/*
 * Collects display strings describing the machine into one read-only object, mostly through WMI
 * queries. Instances come only from GetSystemDataWrapper, which runs each collector in turn. Each
 * collector fills one or two properties from its query's rows, and most keep only the first row.
 * The last collector reads version fields from DptfWrapper instead of WMI.
 */
using System;
using System.Linq;
using System.Text;
using System.Management;

namespace Intel.Cysafen.Dppa.Client
{
    #region Type definition for System Data

    internal class SystemDataWrapper
    {
        /// <summary>
        /// Private, so callers can only get a filled instance from GetSystemDataWrapper.
        /// </summary>
        private SystemDataWrapper()
        {
        }

        internal String Processor { get; private set; }
        internal String MCU { get; private set; }
        internal String Memory { get; private set; }
        internal String BIOS { get; private set; }
        internal String OS { get; private set; }
        internal String Resolution { get; private set; }
        internal String IgfxVersion { get; private set; }
        internal String DptfVersion { get; private set; }

        private static ManagementObjectCollection getWMIResult(String cmd)
        {
            using (var searcher = new ManagementObjectSearcher(cmd))
            {
                return searcher.Get();
            }
        }

        private void getProcessorAndMCU()
        {
            // Only the first processor row is used, and with no rows both properties stay null.
            foreach (ManagementObject row in getWMIResult("SELECT Caption, SocketDesignation FROM Win32_Processor"))
            {
                this.Processor = String.Format("{0}", row.Properties["Caption"].Value);
                this.MCU = String.Format("{0}", row.Properties["SocketDesignation"].Value);
                break;
            }
        }

        private void getMemory()
        {
            StringBuilder memory = new StringBuilder();
            foreach (ManagementObject row in getWMIResult("SELECT Manufacturer, Capacity, Speed FROM Win32_PhysicalMemory"))
            {
                // Integer division turns bytes into whole gibibytes, so 17179869184 gives 16 and a
                // module under 1 GiB shows 0.
                var capacity = (UInt64)row.Properties["Capacity"].Value / (1024 * 1024 * 1024);
                var speed = (UInt32)row.Properties["Speed"].Value;
                var manufacture = (String)row.Properties["Manufacturer"].Value;
                memory.Append(String.Format("{0} {1}GB @ {2} MHz + ", manufacture, capacity, speed));
            }
            // Drops the trailing " + ", so two modules give "A 8GB @ 3200 MHz + B 8GB @ 3200 MHz".
            this.Memory = memory.ToString().Substring(0, memory.Length - 3);
        }

        private void getBIOS()
        {
            StringBuilder bios = new StringBuilder();
            // Only the first BIOS row is read, and with no rows the property becomes an empty
            // string.
            foreach (ManagementObject row in getWMIResult("SELECT SMBIOSBIOSVersion, SMBIOSMajorVersion, SMBIOSMinorVersion FROM Win32_BIOS"))
            {
                bios.Append(String.Format("{0}", row.Properties["SMBIOSBIOSVersion"].Value));
                // Appends the SMBIOS major and minor numbers, so 3 and 2 give " - 3.2".
                bios.Append(String.Format(" - {0}.{1}", row.Properties["SMBIOSMajorVersion"].Value, row.Properties["SMBIOSMinorVersion"].Value));
                break;
            }
            this.BIOS = bios.ToString();
        }

        private void getOS()
        {
            StringBuilder os = new StringBuilder();
            // Builds "Caption (architecture) - version" from the first row, or an empty string if
            // the query returns nothing.
            foreach (ManagementObject row in getWMIResult("SELECT Caption, OSArchitecture, Version FROM Win32_OperatingSystem"))
            {
                os.Append(String.Format("{0}", row.Properties["Caption"].Value));
                os.Append(String.Format(" ({0})", row.Properties["OSArchitecture"].Value));
                os.Append(String.Format(" - {0}", row.Properties["Version"].Value));
                break;
            }
            this.OS = os.ToString();
        }

        private void getResolutionAndIgfxVersion()
        {
            StringBuilder resolution = new StringBuilder();
            // Only video controllers whose caption matches the LIKE filter are returned, and only
            // the first match is used. With no match, Resolution is empty and IgfxVersion stays
            // null.
            foreach (ManagementObject row in getWMIResult("SELECT CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate, DriverVersion FROM Win32_VideoController WHERE Caption LIKE '%Intel%'"))
            {
                resolution.Append(String.Format("{0}", row.Properties["CurrentHorizontalResolution"].Value));
                resolution.Append(String.Format(" x {0}", row.Properties["CurrentVerticalResolution"].Value));
                // Yields text such as "1920 x 1080 @ 60 Hz".
                resolution.Append(String.Format(" @ {0} Hz", row.Properties["CurrentRefreshRate"].Value));
                this.IgfxVersion = String.Format("{0}", row.Properties["DriverVersion"].Value);
                break;
            }
            this.Resolution = resolution.ToString();
        }

        private void getDptfVersion()
        {
            var dptf = DptfWrapper.GetSystemDptfWrapper();
            // Joins the three version fields read from DptfWrapper into one labelled line of the
            // form "uf: …, lf: …, shell: …".
            this.DptfVersion = "uf: " + dptf.ufVersion + ", " +
                               "lf: " + dptf.lfVersion + ", " +
                               "shell: " + dptf.shellVersion;
        }

        internal static SystemDataWrapper GetSystemDataWrapper()
        {
            var wrapper = new SystemDataWrapper();
            // Each collector runs once, in this order, before the instance is returned. An
            // exception from any of them propagates, and no instance is returned.
            wrapper.getProcessorAndMCU();
            wrapper.getMemory();
            wrapper.getBIOS();
            wrapper.getOS();
            wrapper.getResolutionAndIgfxVersion();
            wrapper.getDptfVersion();
            return wrapper;
        }
    }

    #endregion
}
