/*
 * Collects Windows system metrics (CPU load, memory, network adapters and throughput, disks,
 * per-process CPU share, WMI hardware and BIOS details, user and boot time, update status) and
 * publishes them through MetricsUpdated. A one-shot timer drives OnTimedEvent, which gathers a
 * fresh snapshot, merges it into a cached copy, raises the event and re-arms the timer with the
 * current interval. ClientConnected switches to fast polling and replays the cache.
 * ClientDisconnect makes the next re-arm use the slow interval, and ClientPing replays the cache
 * while a client is connected. The trailing data classes render each part as XML.
 */
using Microsoft.VisualBasic.Devices;

using NLog;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Linq;

namespace DotNetXmppPipe
{
    public class SystemMetrics
    {
        /// <summary>
        /// Shared by all instances; GetUpdateStatus reads its latest status.
        /// </summary>
        private static readonly WindowsUpdateMonitor _updateMonitor = new WindowsUpdateMonitor(720);

        private static readonly Logger logger = NLog.LogManager.GetLogger("signal");

        /// <summary>
        /// One adapter's snapshot as GetNetworkInfo fills it: PublicIPs receives the adapter's
        /// gateway addresses and PrivateIPs its IPv4 unicast addresses.
        /// </summary>
        public class NetworkCard
        {
            // Network Info
            public string Name { get; set; }
            public bool IsWireless { get; set; }
            public string MacAddress { get; set; }

            public List<string> PublicIPs { get; set; } = new();
            public List<string> PrivateIPs { get; set; } = new();

            public bool IsConnected { get; set; }
            public long BytesIn { get; set; }
            public long BytesOut { get; set; }
            
            /// <summary>
            /// Null when no performance counter matched the adapter's description.
            /// </summary>
            public double? UpKbps { get; set; }
            public double? DownKbps { get; set; }

            /// <summary>
            /// Speeds are written with one decimal, or "N/A" when null; each address list becomes a
            /// sequence of IP child elements.
            /// </summary>
            public XElement ToXML()
            {
                return new XElement("NetworkCard",
                    new XElement("Name", Name),
                    new XElement("IsWireless", IsWireless),
                    new XElement("MacAddress", MacAddress),
                    new XElement("PublicIPs", PublicIPs.Select(ip => new XElement("IP", ip))),
                    new XElement("PrivateIPs", PrivateIPs.Select(ip => new XElement("IP", ip))),
                    new XElement("IsConnected", IsConnected),
                    new XElement("BytesIn", BytesIn),
                    new XElement("BytesOut", BytesOut),
                    new XElement("UpKbps", UpKbps?.ToString("F1") ?? "N/A"),
                    new XElement("DownKbps", DownKbps?.ToString("F1") ?? "N/A")
                );
            }
        }

        /// <summary>
        /// Static, like the network counter map, and replaced by each InitPerfCounters call, so
        /// every instance reads the counters built by the newest constructor.
        /// </summary>
        private static PerformanceCounter cpuCounter;
        public event EventHandler<SystemMetricsEventArgs> MetricsUpdated;

        /// <summary>
        /// Timer used to periodically update and broadcast system metrics
        /// by triggering OnTimedEvent() at the current interval.
        /// </summary>
        private System.Timers.Timer updateTimer;
        /// <summary>
        /// Send and receive rate counters per network instance, keyed by the normalized instance
        /// name so GetNetworkInfo can find them from an adapter's description.
        /// </summary>
        private static Dictionary<string, Tuple<PerformanceCounter, PerformanceCounter>> _netCounters;
        private ulong totalMemory;
        /// <summary>
        /// Set by ClientConnected and cleared by ClientDisconnect; ClientPing only replays metrics
        /// while it is true.
        /// </summary>
        private bool clientConnected = false;
        /// <summary>
        /// Last merged snapshot; null until the first OnTimedEvent collection completes, after
        /// which that one object is updated in place.
        /// </summary>
        private SystemMetricsEventArgs cachedMetrics = null;
        /// <summary>
        /// Measures the wall time between GetProcessList calls, the divisor for per-process CPU
        /// shares.
        /// </summary>
        private Stopwatch stopwatch;

        /// <summary>
        /// Rebuilds both the CPU counter and the network counter map; Loopback and isatap instances
        /// are left out.
        /// </summary>
        private static void InitPerfCounters()
        {
            _netCounters = new Dictionary<string, Tuple<PerformanceCounter, PerformanceCounter>>();
            
            cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            var category = new PerformanceCounterCategory("Network Interface");
            
            foreach (var instanceName in category.GetInstanceNames())
            {
                if (instanceName.Contains("Loopback") || instanceName.Contains("isatap")) continue;
                
                // Normalize for PerformanceCounter lookup: '(' -> '[', ')' -> ']', '/' -> '_', '\' -> '_', '#' -> '_'
                string normalized = NormalizeInstanceName(instanceName);
                
                // Rate counters like these give 0 on their first NextValue, which is why both are
                // read once below; the later read in GetNetworkInfo then reports the rate since
                // the previous read.
                var sent = new PerformanceCounter("Network Interface", "Bytes Sent/sec", instanceName);
                var recv = new PerformanceCounter("Network Interface", "Bytes Received/sec", instanceName);
                
                // Prime the counters
                sent.NextValue();
                recv.NextValue();
                
                // A later instance whose name normalizes to the same key replaces the earlier
                // pair.
                _netCounters[normalized] = Tuple.Create(sent, recv);
            }
        }

        /// <summary>
        /// Example: "Intel(R) Ethernet #2" becomes "Intel[R] Ethernet _2"; GetNetworkInfo applies
        /// the same mapping to adapter descriptions so both sides meet on one key.
        /// </summary>
        private static string NormalizeInstanceName(string name)
        {
            return name.Replace('(', '[').Replace(')', ']')
                       .Replace('/', '_').Replace('\\', '_')
                       .Replace('#', '_')
                       .Trim();
        }

        private int slowInterval = 24 * 3600000; // 1 day in ms
        private int fastInterval = 10000; // 10 seconds in ms
        private int mediumInterval = 50 * 60000; // 50 minutes in ms
        /// <summary>
        /// Volatile because ClientConnected and ClientDisconnect write it while the timer callback
        /// reads it on a pool thread.
        /// </summary>
        private volatile int currentInterval = 24 * 3600000;
        /// <summary>
        /// Last TotalProcessorTime per process, keyed by PID plus start-time ticks so a reused PID
        /// belonging to a different process is treated as new.
        /// </summary>
        private Dictionary<string, TimeSpan> cpuCounters = new Dictionary<string, TimeSpan>();

        /// <summary>
        /// Primes the CPU counter, seeds per-process CPU times so the first GetProcessList can
        /// already compute shares, arms a one-shot timer at the slow interval, and runs a first
        /// collection on the thread pool at once.
        /// </summary>
        public SystemMetrics()
        {
            InitPerfCounters();
            cpuCounter.NextValue();
            logger.Info("systemMetrics started to collect");
            stopwatch = Stopwatch.StartNew();

            foreach (var proc in Process.GetProcesses())
            {
                try
                {
                    if (proc.Id == 0)
                        continue;

                    // A process whose StartTime or processor time can't be read throws here and is
                    // skipped by the empty catch.
                    var processKey = proc.Id.ToString() + "_" + proc.StartTime.Ticks.ToString();
                    cpuCounters[processKey] = proc.TotalProcessorTime;
                }
                catch (Exception ex)
                {
                }
            }

            currentInterval = slowInterval;
            updateTimer = new System.Timers.Timer(slowInterval);
            updateTimer.Elapsed += OnTimedEvent;
            // With AutoReset false, each run re-arms the timer itself, which lets it pick up an
            // interval changed in between.
            updateTimer.AutoReset = false;
            updateTimer.Enabled = true;
            // Called with a null source, so this first run does not re-arm the timer.
            Task.Run(() => OnTimedEvent(null, null));
        }

        /// <summary>
        /// Replays the cached snapshot rather than collecting a new one; nothing is sent before the
        /// first collection fills the cache.
        /// </summary>
        public void ClientPing()
        {
            if (!clientConnected)
            {
                // no one is here... do nothing
                return;
            }

            var currentMetrics = cachedMetrics;
            if (currentMetrics != null)
            {
                MetricsUpdated?.Invoke(this, currentMetrics);
            }
        }

        /// <summary>
        /// Replays the cache when coming from the slow interval or on a repeated call. It then
        /// always restarts the timer at the fast interval, so the next collection comes in ten
        /// seconds rather than up to a day later.
        /// </summary>
        public void ClientConnected()
        {
            bool connectCall = false;
            if (clientConnected)
            {
                logger.Warn("Client connected called when already connected.");
                connectCall = true;
            }
            logger.Info("ClientConnected()");

            if (currentInterval == slowInterval || connectCall)
            {
                if (cachedMetrics != null)
                {
                    MetricsUpdated?.Invoke(this, cachedMetrics);
                }
                else
                {
                    logger.Info("No cached metrics to send on connect.");
                }

                currentInterval = fastInterval;
            }

            clientConnected = true;

            currentInterval = fastInterval;
            updateTimer.Stop();
            updateTimer.Interval = currentInterval;
            updateTimer.Start();
        }

        /// <summary>
        /// Only lowers the interval for the next re-arm; the pending fast tick still fires once
        /// more before the slow interval takes hold.
        /// </summary>
        public void ClientDisconnect()
        {
            logger.Info("ClientDisconnect()");
            clientConnected = false;
            currentInterval = slowInterval;
        }

        /// <summary>
        /// Returns CPU shares only for processes already seen on the previous call; new processes
        /// are only recorded here and first appear on the next call.
        /// </summary>
        public List<SystemProcessInfo.ProcessInfo> GetProcessList(float cpuTotalUsage)
        {
            var processList = new List<SystemProcessInfo.ProcessInfo>();

            // Elapsed time since the previous call, or since construction; the restart makes the
            // next call measure from here.
            long elapsedMs = stopwatch.ElapsedMilliseconds;
            stopwatch.Restart();

            double totalCpuUsage = 0;
            double aCpuUsage = 0;
            int coreCount = System.Environment.ProcessorCount;

            HashSet<string> activeKeys = new HashSet<string>();

            foreach (var proc in Process.GetProcesses())
            {
                try
                {
                    if (proc.Id == 0)
                        continue;

                    // get the uinqueness right
                    // seriously, what kind of jokes does .net have with process id and process cpu usage data
                    var processKey = proc.Id.ToString() + "_" + proc.StartTime.Ticks.ToString();
                    activeKeys.Add(processKey);

                    if (cpuCounters.ContainsKey(processKey))
                    {
                        var prevCounter = cpuCounters[processKey];
                        var currCounter = proc.TotalProcessorTime;
                        cpuCounters[processKey] = currCounter;

                        // Process restarted or something; skip it.
                        if (currCounter.CompareTo(prevCounter) < 0)
                            continue;

                        // A zero interval would make the division below infinite or NaN.
                        if (elapsedMs == 0)
                            continue;

                        // Share of the whole machine: CPU time used over the interval, divided by
                        // cores times wall time. Example: 2,000 ms of CPU on 4 cores over 10,000
                        // ms gives 2000 / 40000 = 0.05, stored as AltCpuUsage 0.05 and CpuUsage 5.
                        var usedDif = (currCounter - prevCounter).TotalMilliseconds / (coreCount * elapsedMs);

                        aCpuUsage += usedDif * 100;

                        totalCpuUsage += usedDif * 100;

                        processList.Add(new SystemProcessInfo.ProcessInfo
                        {
                            PID = proc.Id,
                            Name = proc.ProcessName,
                            CpuUsage = usedDif * 100,
                            MemoryUsage = proc.WorkingSet64,
                            AltCpuUsage = usedDif
                        });
                    }
                    else
                    {
                        // First run or new process; just record current value and skip
                        cpuCounters[processKey] = proc.TotalProcessorTime;
                    }
                }
                catch (Exception ex)
                {
                    // Optionally log or ignore
                }
                finally
                {
                    // Each process object from GetProcesses is disposed here, including ones
                    // skipped with continue or that threw.
                    proc.Dispose();
                }
            }

            // Clean up closed processes
            foreach (var stale in cpuCounters.Keys.Except(activeKeys).ToList())
                cpuCounters.Remove(stale);

            return processList;
        }

        /// <summary>
        /// Collects a full snapshot, raises MetricsUpdated with it and folds it into cachedMetrics.
        /// Any exception is logged and that round's snapshot is lost, but the re-arm after the
        /// catch still runs, so the one-shot timer keeps going.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            try
            {
                HardwareInfo hardwareInfo = null;
                EndUserInfo endUserInfo = null;
                NetworkInfo networkInfo = null;
                SystemDiskInfo diskInfo = null;
                SystemProcessInfo processInfo = null;
                WindowsUpdateStatus updateStatus = null;

                // Clamped to at most 100 percent; the counter was primed in the constructor, so
                // this is the average since its previous read.
                float cpuUsage = Math.Min(100, cpuCounter.NextValue());

                networkInfo = GetNetworkInfo();

                ComputerInfo ci = new ComputerInfo();
                // Bytes to whole megabytes by integer division, e.g. 17,179,869,184 bytes gives
                // 16,384 MB.
                ulong totalMemory = ci.TotalPhysicalMemory / (1024 * 1024);
                this.totalMemory = totalMemory;

                endUserInfo = GetEndUserInfo();
                diskInfo = GetSystemDiskInfo();
                processInfo = new SystemProcessInfo
                {
                    Processes = GetProcessList(cpuUsage)
                };

                // Waits here for the async hardware queries, so one collection takes at least as
                // long as the slowest WMI query.
                hardwareInfo = Task.Run(() => GetHardwareInfoAsync(totalMemory)).Result;

                updateStatus = GetUpdateStatus();

                // Used memory in MB is total minus available, each converted to whole MB first.
                ulong computedMemoryUsage = Math.Max(0, totalMemory - ci.AvailablePhysicalMemory / (1024 * 1024));

                var eventArgs = new SystemMetricsEventArgs
                {
                    CpuUsage = cpuUsage,
                    TotalMemoryMB = totalMemory,
                    UsedMemoryMB = computedMemoryUsage,
                    HardwareInfo = hardwareInfo,
                    EndUserInfo = endUserInfo,
                    NetworkInfo = networkInfo,
                    SystemDiskInfo = diskInfo,
                    SystemProcessInfo = processInfo,
                    WindowsUpdateStatus = updateStatus
                };

                // Sections are copied only when non-null, so the cache keeps the last update
                // status while GetUpdateStatus returns null; CPU and memory figures are always
                // overwritten.
                if (cachedMetrics == null)
                {
                    cachedMetrics = new SystemMetricsEventArgs();
                }

                cachedMetrics.CpuUsage = cpuUsage;
                cachedMetrics.TotalMemoryMB = totalMemory;
                cachedMetrics.UsedMemoryMB = computedMemoryUsage;

                if (diskInfo != null) cachedMetrics.SystemDiskInfo = diskInfo;
                if (hardwareInfo != null) cachedMetrics.HardwareInfo = hardwareInfo;
                if (endUserInfo != null) cachedMetrics.EndUserInfo = endUserInfo;
                if (networkInfo != null) cachedMetrics.NetworkInfo = networkInfo;
                if (processInfo != null) cachedMetrics.SystemProcessInfo = processInfo;
                if (updateStatus != null) cachedMetrics.WindowsUpdateStatus = updateStatus;

                // Listeners get the fresh snapshot, which may lack the update status that the
                // cache still holds.
                MetricsUpdated?.Invoke(this, eventArgs);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            // Only timer-driven runs re-arm, using currentInterval as it stands now, so a connect
            // or disconnect since the last run takes effect here.
            if (source is System.Timers.Timer timer)
            {
                timer.Stop();
                timer.Interval = currentInterval;
                timer.Start();
            }
        }

        /// <summary>
        /// Runs five WMI queries in parallel. Each one logs a warning and returns null, or a null
        /// pair, on failure, so a missing class or an access error leaves only that field empty.
        /// Memory and OS version come straight from the argument and Environment.
        /// </summary>
        public static async Task<HardwareInfo> GetHardwareInfoAsync(ulong totalMemory)
        {
            HardwareInfo hardwareInfo = new HardwareInfo
            {
                MemoryAmount = totalMemory,
                OSVersion = Environment.OSVersion.VersionString,
            };

            var modelTask = Task.Run(() =>
            {
                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT Model FROM Win32_ComputerSystem"))
                    {
                        // Only the first matching WMI object is read; an empty result or a missing
                        // property gives null.
                        return searcher.Get().OfType<ManagementObject>().FirstOrDefault()?["Model"]?.ToString();
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("Error fetching Win32_ComputerSystem Model: " + ex.Message);
                    return null;
                }
            });

            var computerSystemTask = Task.Run(() =>
            {
                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT Manufacturer FROM Win32_ComputerSystem"))
                    {
                        return searcher.Get().OfType<ManagementObject>().FirstOrDefault()?["Manufacturer"]?.ToString();
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("Error fetching Win32_ComputerSystem: " + ex.Message);
                    return null;
                }
            });

            var processorTask = Task.Run(() =>
            {
                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor"))
                    {
                        return searcher.Get().OfType<ManagementObject>().FirstOrDefault()?["Name"]?.ToString();
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("Error fetching Win32_Processor: " + ex.Message);
                    return null;
                }
            });

            var biosTask = Task.Run(() =>
            {
                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT SMBIOSBIOSVersion, SerialNumber FROM Win32_BIOS"))
                    {
                        var bios = searcher.Get().OfType<ManagementObject>().FirstOrDefault();
                        return (
                            bios?["SMBIOSBIOSVersion"]?.ToString(),
                            bios?["SerialNumber"]?.ToString()
                        );
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("Error fetching Win32_BIOS: " + ex.Message);
                    return (null, null);
                }
            });

            var logicalDiskTask = Task.Run(() =>
            {
                try
                {
                    var systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
                    if (!string.IsNullOrEmpty(systemRoot))
                    {
                        // Turns the drive root, such as "C:\", into the "C:" form used as
                        // DeviceID.
                        var systemDriveDeviceId = systemRoot.TrimEnd('\\');
                        using (var searcher = new ManagementObjectSearcher($"SELECT DeviceID FROM Win32_LogicalDisk WHERE DeviceID='{systemDriveDeviceId}'"))
                        {
                            return searcher.Get().OfType<ManagementObject>().FirstOrDefault()?["DeviceID"]?.ToString();
                        }
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    logger.Warn("Error fetching Win32_LogicalDisk: " + ex.Message);
                    return null;
                }
            });

            // All tasks are finished after this, so the awaits below only unwrap results.
            await Task.WhenAll(computerSystemTask, processorTask, modelTask, biosTask, logicalDiskTask);

            var (biosVersion, biosSerial) = await biosTask;
            hardwareInfo.BiosVersion = biosVersion;
            hardwareInfo.BiosSerialNumber = biosSerial;

            hardwareInfo.Model = await modelTask;
            hardwareInfo.Vendor = await computerSystemTask;
            hardwareInfo.CpuModel = await processorTask;
            hardwareInfo.SystemDrive = await logicalDiskTask;

            return hardwareInfo;
        }

        /// <summary>
        /// LastOnline and LastAccessed are both the local time of this collection.
        /// </summary>
        private static EndUserInfo GetEndUserInfo()
        {
            return new EndUserInfo
            {
                LastLoggedInUser = Environment.UserName,
                LastOnline = DateTime.Now, // Service-based assumption
                LastAccessed = DateTime.Now,
                LastBootTime = GetLastBootTime()
            };
        }

        /// <summary>
        /// Returns the boot time of the first primary OS entry, converted from the WMI datetime
        /// string, or DateTime.MinValue if the query yields nothing; a query error is not caught
        /// here.
        /// </summary>
        private static DateTime GetLastBootTime()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem WHERE Primary='true'"))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    return ManagementDateTimeConverter.ToDateTime(mo["LastBootUpTime"].ToString());
                }
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Builds one NetworkCard per interface except loopback, tunnel and the other excluded
        /// type; byte totals come from the interface statistics and speeds come from the
        /// performance counters when one matches.
        /// </summary>
        private static NetworkInfo GetNetworkInfo()
        {
            var info = new NetworkInfo();

            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Exclusion filter: Loopback, Tunnel (ISATAP/Teredo), and specific known virtual types
                var props = nic.GetIPProperties();
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback || 
                    nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
                    nic.NetworkInterfaceType == (NetworkInterfaceType)53 /* ProprietaryVirtual */)
                {
                    continue;
                }

                // The interface's byte counts; Mono implements only the IPv4 form of this call.
                var stats = nic.GetIPv4Statistics();

                var card = new NetworkCard
                {
                    Name = nic.Name,
                    IsWireless = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211,
                    MacAddress = nic.GetPhysicalAddress().ToString(),
                    IsConnected = nic.OperationalStatus == OperationalStatus.Up,
                    BytesIn = stats.BytesReceived,
                    BytesOut = stats.BytesSent
                };

                foreach (var addr in props.UnicastAddresses)
                {
                    if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        card.PrivateIPs.Add(addr.Address.ToString());
                    }
                }

                // PublicIPs receives gateway addresses of every address family.
                foreach (var gateway in props.GatewayAddresses)
                {
                    card.PublicIPs.Add(gateway.Address.ToString());
                }

                if (_netCounters != null)
                {
                    // Matched by the normalized description; no match, or no counter map at all,
                    // leaves both speeds null, and ToXML then writes "N/A".
                    string normalized = NormalizeInstanceName(nic.Description);
                    if (_netCounters.TryGetValue(normalized, out var counters))
                    {
                        // Bytes/sec to Kbit/s
                        card.UpKbps = (counters.Item1.NextValue() * 8.0) / 1024.0;
                        // Same conversion for received bytes: 128,000 bytes/s × 8 / 1024 = 1,000
                        // Kbit/s.
                        card.DownKbps = (counters.Item2.NextValue() * 8.0) / 1024.0;
                    }
                }

                info.NetworkCards.Add(card);
            }

            return info;
        }

        /// <summary>
        /// Lists ready drives with sizes in whole MB. Drives that aren't ready are skipped
        /// silently, and a drive that throws is logged and skipped without stopping the rest.
        /// </summary>
        public static SystemDiskInfo GetSystemDiskInfo()
        {
            var diskDevices = new List<SystemDiskInfo.DiskDevice>();

            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (!drive.IsReady)
                        continue;

                    diskDevices.Add(new SystemDiskInfo.DiskDevice
                    {
                        DriveLetter = drive.Name,
                        TotalSpaceMB = (ulong)(drive.TotalSize / (1024 * 1024)),
                        FreeSpaceMB = (ulong)(drive.TotalFreeSpace / (1024 * 1024)),
                        FileSystem = drive.DriveFormat,
                        DriveType = drive.DriveType.ToString()
                    });
                }
                catch (Exception ex)
                {
                    logger.Warn($"Failed to query drive {drive.Name}: {ex.Message}");
                }
            }

            return new SystemDiskInfo { Disks = diskDevices };
        }

        /// <summary>
        /// Null until the monitor reports itself initialized, which OnTimedEvent takes as a cue to
        /// keep the cached status.
        /// </summary>
        public static WindowsUpdateStatus GetUpdateStatus()
        {
            var status = _updateMonitor.GetLatestStatus();
            return status.IsInitialized ? status : null;
        }
    }

    /// <summary>
    /// Carries one snapshot; ToXML leaves out any section that is null, since LINQ to XML ignores
    /// null content.
    /// </summary>
    public class SystemMetricsEventArgs : EventArgs
    {
        public float CpuUsage { get; set; }
        public ulong TotalMemoryMB { get; set; }
        public ulong UsedMemoryMB { get; set; }
        public SystemDiskInfo SystemDiskInfo { get; set; }
        public HardwareInfo HardwareInfo { get; set; }
        public EndUserInfo EndUserInfo { get; set; }
        public NetworkInfo NetworkInfo { get; set; }
        public WindowsUpdateStatus WindowsUpdateStatus { get; set; }
        public SystemProcessInfo SystemProcessInfo { get; set; }

        public XElement ToXML()
        {
            return new XElement("SystemMetrics",
                new XElement("CpuUsage", CpuUsage),
                new XElement("TotalMemoryMB", TotalMemoryMB),
                new XElement("UsedMemoryMB", UsedMemoryMB),
                HardwareInfo?.ToXML(),
                EndUserInfo?.ToXML(),
                NetworkInfo?.ToXML(),
                SystemDiskInfo?.ToXML(),
                SystemProcessInfo?.ToXML(),
                WindowsUpdateStatus?.ToXML()
            );
        }
    }

    public class HardwareInfo
    {
        public string Vendor { get; set; }
        public string CpuModel { get; set; }
        public string Model { get; set; }
        public UInt64 MemoryAmount { get; set; }
        public string SystemDrive { get; set; }
        public string BiosVersion { get; set; }
        public string BiosSerialNumber { get; set; }
        public string OSVersion { get; set; }

        /// <summary>
        /// Null string properties become empty elements.
        /// </summary>
        public XElement ToXML()
        {
            return new XElement("HardwareInfo",
                new XElement("Vendor", Vendor),
                new XElement("CpuModel", CpuModel),
                new XElement("Model", Model),
                new XElement("MemoryAmount", MemoryAmount),
                new XElement("SystemDrive", SystemDrive),
                new XElement("BiosVersion", BiosVersion),
                new XElement("BiosSerialNumber", BiosSerialNumber),
                new XElement("OSVersion", OSVersion)
            );
        }
    }

    public class EndUserInfo
    {
        public string LastLoggedInUser { get; set; }
        public DateTime LastOnline { get; set; }
        public DateTime LastAccessed { get; set; }
        public DateTime LastBootTime { get; set; }

        /// <summary>
        /// "o" writes round-trip ISO 8601 text, e.g. DateTime.MinValue becomes
        /// 0001-01-01T00:00:00.0000000.
        /// </summary>
        public XElement ToXML()
        {
            return new XElement("EndUserInfo",
                new XElement("LastLoggedInUser", LastLoggedInUser),
                new XElement("LastOnline", LastOnline.ToString("o")),
                new XElement("LastAccessed", LastAccessed.ToString("o")),
                new XElement("LastBootTime", LastBootTime.ToString("o"))
            );
        }
    }
}
