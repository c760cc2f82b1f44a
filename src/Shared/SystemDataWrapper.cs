/*
 * Collects this machine's descriptive strings from WMI and the registry in one pass, each already
 * formatted as text. GetSystemDataWrapper runs one WMI query per value through Query. Query
 * returns the first non-null value it finds, or an empty string when no object matches.
 */
using Microsoft.Win32;
using System;
using System.Management;

namespace Intel.Cysafen.Dppa.Shared
{
    /// <summary>
    /// This machine's hardware and software versions, as Windows reports them.
    /// </summary>
    internal class SystemDataWrapper
    {
        internal string Processor { get; private set; }
        internal string MCU { get; private set; }
        internal string Memory { get; private set; }
        internal string BIOS { get; private set; }
        internal string Resolution { get; private set; }
        internal string IgfxVersion { get; private set; }
        internal string DptfVersion { get; private set; }
        internal string OS { get; private set; }

        internal static SystemDataWrapper GetSystemDataWrapper()
        {
            // The microcode revision is the upper half of the processor's update revision.
            byte[] update = Registry.GetValue("HKEY_LOCAL_MACHINE\\HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0", "Update Revision", null) as byte[];
            return new SystemDataWrapper
            {
                Processor = Query("Win32_Processor", "Name"),
                MCU = update == null ? "" : BitConverter.ToUInt32(update, 4).ToString("X"),
                Memory = string.Format("{0} MB", Convert.ToUInt64(Query("Win32_ComputerSystem", "TotalPhysicalMemory")) / (1024 * 1024)),
                BIOS = Query("Win32_BIOS", "SMBIOSBIOSVersion"),
                Resolution = string.Format("{0}x{1}", Query("Win32_VideoController", "CurrentHorizontalResolution"), Query("Win32_VideoController", "CurrentVerticalResolution")),
                IgfxVersion = Query("Win32_VideoController", "DriverVersion"),
                DptfVersion = Query("Win32_PnPSignedDriver", "DriverVersion", "DeviceName LIKE '%Dynamic Tuning%' OR DeviceName LIKE '%Dynamic Platform%'"),
                OS = string.Format("{0} {1}", Query("Win32_OperatingSystem", "Caption"), Query("Win32_OperatingSystem", "Version"))
            };
        }

        /// <summary>
        /// The property of the first WMI object of the class that fits the condition, or "" when
        /// there is none.
        /// </summary>
        internal static string Query(string wmiClass, string property, string condition = null)
        {
            // The condition is appended as raw WQL; for example, Query("Win32_BIOS",
            // "SMBIOSBIOSVersion") runs SELECT SMBIOSBIOSVersion FROM Win32_BIOS.
            string query = string.Format("SELECT {0} FROM {1}", property, wmiClass) + (condition == null ? "" : " WHERE " + condition);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                foreach (ManagementBaseObject item in searcher.Get())
                {
                    // Objects whose property is null are skipped, so the first non-null value
                    // wins.
                    if (item[property] != null)
                        return item[property].ToString();
                }
            }
            // Reached when no object matches or every match has a null property.
            return "";
        }
    }
}
