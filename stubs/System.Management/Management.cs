// Stand-in for the WMI classes of System.Management that SystemMetrics uses, since Mono's throw
// NotImplementedException: it answers SystemMetrics' queries from this machine (/sys/class/dmi/id,
// /proc/cpuinfo, /proc/stat, the mounted drives). Only those classes and members are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly Match _query;

        /// <summary>
        /// Takes "SELECT properties FROM class [WHERE property='value']".
        /// </summary>
        public ManagementObjectSearcher(string query)
        {
            // This stub rejects any other query form here with an ArgumentException. The real
            // constructor accepts any string, and a bad query only fails on Get with a
            // ManagementException.
            _query = Regex.Match(query, @"^SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'([^']*)')?\s*$", RegexOptions.IgnoreCase);
            if (!_query.Success)
                throw new ArgumentException("Unsupported query: " + query);
        }

        public ManagementObjectCollection Get()
        {
            var found = new List<ManagementObject>();
            var properties = Instance(_query.Groups[2].Value, _query.Groups[4].Value);
            // This stub yields at most one object. Real WMI returns each matching instance, for
            // example every disk when there is no WHERE clause, or one per processor.
            if (properties != null && (!_query.Groups[3].Success || string.Equals(
                    properties[_query.Groups[3].Value]?.ToString(), _query.Groups[4].Value, StringComparison.OrdinalIgnoreCase)))
                found.Add(new ManagementObject(properties));
            return new ManagementObjectCollection(found);
        }

        private static Dictionary<string, object> Instance(string wmiClass, string whereValue)
        {
            switch (wmiClass)
            {
                case "Win32_ComputerSystem":
                    return new Dictionary<string, object> { ["Model"] = Dmi("product_name"), ["Manufacturer"] = Dmi("sys_vendor") };
                case "Win32_Processor":
                    return new Dictionary<string, object>
                    {
                        ["Name"] = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"))?.Split(new[] { ':' }, 2)[1].Trim()
                    };
                case "Win32_BIOS":
                    return new Dictionary<string, object> { ["SMBIOSBIOSVersion"] = Dmi("bios_version"), ["SerialNumber"] = Dmi("product_serial") };
                case "Win32_LogicalDisk":
                    var drive = DriveInfo.GetDrives().FirstOrDefault(d => d.Name.TrimEnd('\\', '/') == whereValue || d.Name == whereValue);
                    return drive == null ? null : new Dictionary<string, object> { ["DeviceID"] = whereValue };
                case "Win32_OperatingSystem":
                    var btime = long.Parse(File.ReadLines("/proc/stat").First(l => l.StartsWith("btime ")).Substring(6));
                    return new Dictionary<string, object>
                    {
                        ["Primary"] = "true",
                        ["LastBootUpTime"] = ManagementDateTimeConverter.ToDmtfDateTime(DateTimeOffset.FromUnixTimeSeconds(btime).ToLocalTime())
                    };
                default:
                    throw new ArgumentException("Unsupported WMI class: " + wmiClass);
            }
        }

        private static string Dmi(string name)
        {
            var path = "/sys/class/dmi/id/" + name;
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// This stub gives null for an unknown property, whereas the real indexer throws a
        /// ManagementException.
        /// </summary>
        public object this[string propertyName] => _properties.TryGetValue(propertyName, out var value) ? value : null;
    }

    /// <summary>
    /// DMTF datetimes: yyyyMMddHHmmss.ffffff followed by the offset from UTC in minutes, e.g.
    /// "20261214083000.000000+060".
    /// </summary>
    public static class ManagementDateTimeConverter
    {
        public static DateTime ToDateTime(string dmtfDate)
        {
            var local = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            var offset = TimeSpan.FromMinutes(int.Parse(dmtfDate.Substring(21), CultureInfo.InvariantCulture));
            return new DateTimeOffset(local, offset).LocalDateTime;
        }

        internal static string ToDmtfDateTime(DateTimeOffset time)
        {
            var minutes = (int)time.Offset.TotalMinutes;
            return time.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + (minutes < 0 ? "-" : "+")
                   + Math.Abs(minutes).ToString("000", CultureInfo.InvariantCulture);
        }
    }
}
