/*
 * Polls the Windows Update Agent through COM on a timer and keeps the most recent result for
 * callers. The constructor starts a timer whose first tick fires at once. Each tick skips itself
 * if a check is already running; otherwise it awaits a worker-thread search and swaps the
 * resulting status into a shared field under a lock. GetLatestStatus reads that field under the
 * same lock and hands back a copy. Failures at any stage become a status with IsInitialized false
 * instead of an exception.
 */
using System;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using WUApiLib;

namespace DotNetXmppPipe
{
    public class WindowsUpdateStatus
    {
        public bool UpdatesAvailable { get; set; }
        public bool RestartRequired { get; set; }
        public string StatusMessage { get; set; }
        public bool IsInitialized { get; set; }
        public DateTime? LastChecked { get; set; }

        /// <summary>
        /// LastChecked uses the round-trip "o" format and null text values become empty elements;
        /// IsInitialized is not written.
        /// </summary>
        public XElement ToXML() =>
            new XElement("WindowsUpdateStatus",
                new XElement("UpdatesAvailable", UpdatesAvailable),
                new XElement("RestartRequired", RestartRequired),
                new XElement("StatusMessage", StatusMessage ?? ""),
                new XElement("LastChecked", LastChecked?.ToString("o") ?? "")
            );
    }

    public class WindowsUpdateMonitor : IDisposable
    {
        private readonly Timer _timer;
        private WindowsUpdateStatus _latestStatus;
        /// <summary>
        /// Set for the whole of one check, so that a tick arriving while a slow search is still
        /// running returns immediately.
        /// </summary>
        private bool _isChecking;
        private readonly object _lock = new object();

        public WindowsUpdateMonitor(int intervalMinutes = 1440)
        {
            // Until the first check finishes, callers see this placeholder, which reports
            // RestartRequired true.
            _latestStatus = new WindowsUpdateStatus
            {
                UpdatesAvailable = false,
                RestartRequired = true,
                StatusMessage = "Initializing...",
                IsInitialized = false,
                LastChecked = null
            };

            // The default of 1440 minutes is one day between checks. A zero due time starts the
            // first check at once on a thread-pool thread.
            _timer = new Timer(OnTimerElapsed, null, TimeSpan.Zero, TimeSpan.FromMinutes(intervalMinutes));
        }

        /// <summary>
        /// The method is async void because the timer callback must return void, so every exception
        /// is caught here rather than propagated.
        /// </summary>
        private async void OnTimerElapsed(object state)
        {
            if (_isChecking)
                return;

            _isChecking = true;
            try
            {
                var updated = await QueryUpdateStatusAsync();
                // Only a finished check is stamped; an error status stays uninitialized.
                if (updated.IsInitialized)
                    updated.LastChecked = DateTime.Now;

                // The swap happens under the lock so GetLatestStatus never copies a status while
                // it is being replaced.
                lock (_lock)
                {
                    _latestStatus = updated;
                }
            }
            catch (Exception ex)
            {
                lock (_lock)
                {
                    // An error status leaves LastChecked null, so the time of the last good check
                    // is lost.
                    _latestStatus = new WindowsUpdateStatus
                    {
                        UpdatesAvailable = false,
                        RestartRequired = false,
                        StatusMessage = "Monitor error: " + ex.Message,
                        IsInitialized = false
                    };
                }
            }
            finally
            {
                // The flag is cleared on every path, so the next tick can run even after a
                // failure.
                _isChecking = false;
            }
        }

        public WindowsUpdateStatus GetLatestStatus()
        {
            lock (_lock)
            {
                // The caller gets a copy, so setting properties on it cannot change the shared
                // status.
                return new WindowsUpdateStatus
                {
                    UpdatesAvailable = _latestStatus.UpdatesAvailable,
                    RestartRequired = _latestStatus.RestartRequired,
                    StatusMessage = _latestStatus.StatusMessage,
                    LastChecked = _latestStatus.LastChecked,
                    IsInitialized = _latestStatus.IsInitialized
                };
            }
        }

        private async Task<WindowsUpdateStatus> QueryUpdateStatusAsync()
        {
            // The blocking COM search runs on a thread-pool task so that the timer callback only
            // awaits it.
            return await Task.Run(() =>
            {
                try
                {
                    IUpdateSession session = null;
                    IUpdateSearcher searcher = null;
                    bool hasUpdates = false;

                    try
                    {
                        var updateSessionType = Type.GetTypeFromCLSID(new Guid("4CB43D7F-7EEE-4906-8698-60DA1C38F2FE"));
                        session = (IUpdateSession)Activator.CreateInstance(updateSessionType);
                        searcher = session.CreateUpdateSearcher();
                        searcher.Online = true;
                        // The query asks for updates that are not installed; any match counts as
                        // updates being available.
                        var result = searcher.Search("IsInstalled=0");
                        hasUpdates = result.Updates.Count > 0;
                    }
                    catch (COMException comEx)
                    {
                        return new WindowsUpdateStatus
                        {
                            UpdatesAvailable = false,
                            RestartRequired = false,
                            StatusMessage = $"WUA COM Error 0x{comEx.ErrorCode:X8}: {comEx.Message}",
                            IsInitialized = false
                        };
                    }
                    catch (Exception ex)
                    {
                        return new WindowsUpdateStatus
                        {
                            UpdatesAvailable = false,
                            RestartRequired = false,
                            IsInitialized = false,
                            StatusMessage = "Search failed: " + ex.Message
                        };
                    }
                    finally
                    {
                        // This cleanup also runs when a catch above returns early, so both COM
                        // objects are released on every path.
                        if (searcher != null)
                            Marshal.ReleaseComObject(searcher);
                        if (session != null)
                            Marshal.ReleaseComObject(session);
                    }

                    // The restart check is best-effort: if it fails, rebootRequired stays false
                    // and the status still counts as initialized.
                    bool rebootRequired = false;
                    try
                    {
                        var systemInfoType = Type.GetTypeFromCLSID(new Guid("C01B9BA0-BEA7-41BA-B604-D0A36F469133"));
                        var sysInfo = (ISystemInformation)Activator.CreateInstance(systemInfoType);
                        rebootRequired = sysInfo.RebootRequired;
                        Marshal.ReleaseComObject(sysInfo);
                    }
                    catch (Exception) {}

                    // For example, pending updates without a required reboot give "Updates are
                    // available.".
                    var statusMessage =
                        rebootRequired
                            ? (hasUpdates ? "Updates are available and a restart is required." : "A restart is required.")
                            : (hasUpdates ? "Updates are available." : "System is up to date.");

                    return new WindowsUpdateStatus
                    {
                        UpdatesAvailable = hasUpdates,
                        RestartRequired = rebootRequired,
                        StatusMessage = statusMessage,
                        IsInitialized = true
                    };
                }
                catch (Exception ex)
                {
                    // IsInitialized defaults to false here, so this result is treated as
                    // unfinished and no time stamp is set.
                    return new WindowsUpdateStatus
                    {
                        UpdatesAvailable = false,
                        RestartRequired = false,
                        StatusMessage = "Unexpected error: " + ex.Message
                    };
                }
            });
        }

        public void Dispose()
        {
            // Further ticks are stopped before the timer is disposed. A check that is already in
            // progress can still finish and store its result.
            _timer?.Change(Timeout.Infinite, 0);
            _timer?.Dispose();
        }
    }
}
