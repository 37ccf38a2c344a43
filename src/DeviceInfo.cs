/*
 * Collects hardware facts about the machine: CPU model, core and thread counts, memory and model
 * name. Each getter that touches the OS uses the registry or WMI when the platform is Win32NT and
 * otherwise reads /proc and /sys files. Those getters catch every exception and return null or 0,
 * so an unreadable or missing source gives an empty value instead of an error. Wmi and ProcField
 * are the shared readers; Clean turns blank answers into null.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace BelriLia.Sdk
{
    /// <summary>
    /// What the running OS tells about this machine; null or 0 where it tells nothing.
    /// Windows answers through the registry and WMI, Linux through /proc and /sys.
    /// </summary>
    internal static class DeviceInfo
    {
        private static bool IsWindows
        {
            // Every other platform takes the /proc and /sys branch, which gives null or 0 wherever
            // those files do not exist.
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        /// <summary>Trimmed device name of at most 64 chars; null for a blank name.</summary>
        internal static string ComposeDeviceName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string trimmed = name.Trim();
            // Example: a 70-character name keeps its first 64 characters.
            return trimmed.Length <= 64 ? trimmed : trimmed.Substring(0, 64);
        }

        internal static string CpuModel()
        {
            try
            {
                if (IsWindows)
                {
                    // Processor 0's registry entry stands for the whole CPU; a missing key gives
                    // null.
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                    {
                        return Clean(key == null ? null : key.GetValue("ProcessorNameString") as string);
                    }
                }
                // Takes the first "model name" line of /proc/cpuinfo, which describes the first
                // logical CPU.
                return Clean(ProcField("/proc/cpuinfo", "model name"));
            }
            catch (Exception) { return null; }
        }

        internal static int CpuCores()
        {
            try
            {
                // Wmi reads only the first Win32_Processor row, and the Linux branch reads the
                // first "cpu cores" line, so both report the cores of one processor entry; a null
                // or unparsable value becomes 0.
                if (IsWindows) return Convert.ToInt32(Wmi("Win32_Processor", "NumberOfCores") ?? 0);
                int cores;
                return int.TryParse(ProcField("/proc/cpuinfo", "cpu cores"), out cores) ? cores : 0;
            }
            catch (Exception) { return 0; }
        }

        internal static int CpuThreads()
        {
            // Counts the logical processors visible to the process, as the runtime reports them,
            // on every platform.
            return Environment.ProcessorCount;
        }

        internal static int MemoryMb()
        {
            try
            {
                // TotalPhysicalMemory is in bytes: 17179869184 / 1048576 = 16384 MB.
                if (IsWindows) return (int)(Convert.ToInt64(Wmi("Win32_ComputerSystem", "TotalPhysicalMemory") ?? 0L) / (1024 * 1024));
                string total = ProcField("/proc/meminfo", "MemTotal");
                long kb;
                // MemTotal reads like "16318712 kB", so the text before the first space is kB:
                // 16318712 / 1024 = 15936 MB.
                return total != null && long.TryParse(total.Split(' ')[0], out kb) ? (int)(kb / 1024) : 0;
            }
            catch (Exception) { return 0; }
        }

        internal static string DeviceModel()
        {
            try
            {
                if (IsWindows) return Clean(Wmi("Win32_ComputerSystem", "Model") as string);
                string path = "/sys/class/dmi/id/product_name";
                // The file content is trimmed, which drops its trailing newline.
                return File.Exists(path) ? Clean(File.ReadAllText(path)) : null;
            }
            catch (Exception) { return null; }
        }

        private static object Wmi(string className, string property)
        {
            // Builds a WQL query from the class and property names and reads only the first row.
            using (var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + className))
            using (ManagementObjectCollection rows = searcher.Get())
            {
                foreach (ManagementBaseObject row in rows)
                {
                    // Each row is disposed before its value is returned.
                    using (row)
                    {
                        return row[property];
                    }
                }
            }
            // No rows gives null, which CpuCores, MemoryMb and DeviceModel turn into 0 or null.
            return null;
        }

        private static string ProcField(string path, string name)
        {
            if (!File.Exists(path)) return null;
            // Uses an ordinal prefix test, so the first line starting with the name wins and later
            // matching lines are ignored.
            string line = File.ReadLines(path).FirstOrDefault(l => l.StartsWith(name, StringComparison.Ordinal));
            int colon = line == null ? -1 : line.IndexOf(':');
            // The value is the trimmed text after the first colon; a missing line or a line
            // without a colon gives null.
            return colon < 0 ? null : line.Substring(colon + 1).Trim();
        }

        private static string Clean(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
