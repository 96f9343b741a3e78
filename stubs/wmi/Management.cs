// Stand-in for WMI (System.Management) on a machine that is not Windows. WMI is part of the Windows
// host; this file answers only the three queries SeriesAuth.GetMachineCode sends, from this
// machine's own data (/proc/cpuinfo, /proc/self/mounts, /sys/block). The project file compiles it
// in place of the System.Management reference when not building on Windows.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal class ManagementObject
    {
        private readonly Dictionary<string, object> props = new Dictionary<string, object>();

        internal ManagementObject(string name, object value) { props[name] = value; }

        public object this[string name]
        {
            get { object v; return props.TryGetValue(name, out v) ? v : null; }
        }
    }

    internal class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> items = new List<ManagementObject>();

        internal void Add(string name, string value)
        {
            if (!string.IsNullOrEmpty(value)) items.Add(new ManagementObject(name, value));
        }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    internal class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string scope, string query) { this.query = query; }

        public ManagementObjectCollection Get()
        {
            var result = new ManagementObjectCollection();
            if (query.IndexOf("FROM Win32_Processor", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                result.Add("ProcessorId", CpuId());
            }
            else if (query.StartsWith("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='C:'}", StringComparison.OrdinalIgnoreCase)
                && query.IndexOf("AssocClass=Win32_LogicalDiskToPartition", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                result.Add("DeviceID", RootPartition());
            }
            else
            {
                Match m = Regex.Match(query, @"FROM\s+Win32_DiskDrive\s+WHERE\s+Index\s*=\s*(\d+)", RegexOptions.IgnoreCase);
                int index;
                if (m.Success && int.TryParse(m.Groups[1].Value, out index)) result.Add("SerialNumber", DiskSerial(index));
            }
            return result;
        }

        public void Dispose() { }

        /// <summary>
        /// The first processor's identifying fields of /proc/cpuinfo joined by '-': vendor, family,
        /// model and stepping on x86; implementer, part, variant and revision on Arm.
        /// </summary>
        private static string CpuId()
        {
            var fields = new Dictionary<string, string>();
            try
            {
                foreach (string line in File.ReadAllLines("/proc/cpuinfo"))
                {
                    int colon = line.IndexOf(':');
                    if (colon <= 0) continue;
                    string key = line.Substring(0, colon).Trim();
                    if (!fields.ContainsKey(key)) fields[key] = line.Substring(colon + 1).Trim();
                }
            }
            catch { return null; }
            foreach (string[] keys in new[] {
                new[] { "vendor_id", "cpu family", "model", "stepping" },
                new[] { "CPU implementer", "CPU part", "CPU variant", "CPU revision" } })
            {
                var parts = new List<string>();
                foreach (string k in keys) { string v; if (fields.TryGetValue(k, out v) && v.Length > 0) parts.Add(v); }
                if (parts.Count > 0) return string.Join("-", parts);
            }
            return null;
        }

        /// <summary>
        /// Physical disks in the order WHERE Index uses: the entries of /sys/block that have a
        /// device (loop, zram and other virtual ones have none), sorted by name.
        /// </summary>
        private static List<string> Disks()
        {
            var disks = new List<string>();
            try
            {
                foreach (string d in Directory.GetDirectories("/sys/block"))
                    if (Directory.Exists(Path.Combine(d, "device"))) disks.Add(Path.GetFileName(d));
            }
            catch { }
            disks.Sort(StringComparer.Ordinal);
            return disks;
        }

        /// <summary>C: stands for the file system mounted at /: "Disk #N, Partition #M" for the disk that holds it.</summary>
        private static string RootPartition()
        {
            string dev = null;
            try
            {
                foreach (string line in File.ReadAllLines("/proc/self/mounts"))
                {
                    string[] f = line.Split(' ');
                    if (f.Length > 1 && f[1] == "/") dev = Path.GetFileName(f[0]);
                }
            }
            catch { }
            if (string.IsNullOrEmpty(dev)) return null;
            List<string> disks = Disks();
            for (int i = 0; i < disks.Count; i++)
            {
                if (disks[i] == dev) return "Disk #" + i + ", Partition #0";
                string part = Path.Combine("/sys/block", disks[i], dev, "partition");
                int num;
                if (File.Exists(part) && int.TryParse(File.ReadAllText(part).Trim(), out num))
                    return "Disk #" + i + ", Partition #" + Math.Max(0, num - 1);
            }
            return null;
        }

        private static string DiskSerial(int index)
        {
            List<string> disks = Disks();
            if (index < 0 || index >= disks.Count) return null;
            foreach (string f in new[] { "serial", Path.Combine("device", "serial") })
            {
                try
                {
                    string p = Path.Combine("/sys/block", disks[index], f);
                    if (File.Exists(p)) { string s = File.ReadAllText(p).Trim(); if (s.Length > 0) return s; }
                }
                catch { }
            }
            return null;
        }
    }
}
