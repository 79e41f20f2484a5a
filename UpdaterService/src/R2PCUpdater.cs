/*
 * Runs as a Windows service that keeps an installed program suite current through the wyDay
 * AutomaticUpdaterBackend. OnStart attaches handlers to the backend's events, initializes the
 * backend and passes control to a background task. That task restarts any stopped companion
 * services unless an install is pending, forces a check when the last one is over two days old,
 * and starts a daily timer that repeats the two-day test. Custom commands 130 and 140 force a
 * check or cancel the current step. When an update is ready, the GUI processes are killed and the
 * install starts; the other handlers only write event log entries.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Timers;
using wyDay.Controls;
using Timer = System.Timers.Timer;

namespace UpdaterService
{
    public class R2PCUpdater : ServiceBase
    {
        /// <summary>
        /// Static and shared by every handler and helper; it stays null until OnStart runs, so all
        /// of them assume OnStart came first.
        /// </summary>
        private static AutomaticUpdaterBackend _autoUpdaterBackend;
        private IContainer components;

        public R2PCUpdater()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // ServiceName is this service's own name, set to R2PCUpdater by InitializeComponent in
            // the constructor.
            _autoUpdaterBackend = new AutomaticUpdaterBackend
            {
                GUID = "remotetopc_mon_host-remote_systems_management",
                UpdateType = UpdateType.Automatic,
                ServiceName = ServiceName
            };
            // Subscribing before Initialize and AppLoaded lets events raised by those calls reach
            // the handlers.
            _autoUpdaterBackend.ReadyToBeInstalled += autoUpdaterBackend_ReadyToBeInstalled;
            _autoUpdaterBackend.UpdateSuccessful += autoUpdaterBackend_UpdateSuccessful;
            _autoUpdaterBackend.CheckingFailed += autoUpdaterBackend_CheckingFailed;
            _autoUpdaterBackend.DownloadingFailed += autoUpdaterBackend_DownloadingFailed;
            _autoUpdaterBackend.ExtractingFailed += autoUpdaterBackend_ExtractingFailed;
            _autoUpdaterBackend.UpdateFailed += autoUpdaterBackend_UpdateFailed;

            _autoUpdaterBackend.Initialize();

            // The rest runs on a thread-pool task so OnStart returns promptly to the service
            // control manager.
            Task.Factory.StartNew(UpdateCheckFunction);
        }

        private void UpdateCheckFunction()
        {
            _autoUpdaterBackend.AppLoaded();

            // If AppLoaded leaves the backend closing for an install, this returns early: no
            // services are started and no timer is created.
            if (_autoUpdaterBackend.ClosingForInstall) return;

            StartServices();

            CheckEvery2Days();

            UpdateScheduler();
        }

        private void StartServices()
        {
            // Each start waits at most 10 seconds for Running; a timeout throws and is logged like
            // any other failure.
            var timeout = TimeSpan.FromMilliseconds(10000);
            var controller = new ServiceController();
            foreach (var serviceName in new[] { "R2PCHost", "R2PCMonHost", "r2pcwserver" })
            {
                try
                {
                    // One controller is reused by switching ServiceName. Only services found
                    // Stopped are started, so running or pending ones are left alone.
                    controller.ServiceName = serviceName;
                    if (controller.Status != ServiceControllerStatus.Stopped) continue;
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
                catch (Exception ex)
                {
                    // A missing service, refused start or timeout is logged as Information, and
                    // the loop moves on to the next name.
                    EventLog.WriteEntry("Failed to start service " + serviceName + " because following exception: " + ex.Message,
                        System.Diagnostics.EventLogEntryType.Information);
                }
            }
            controller.Dispose();
        }

        private void CheckEvery2Days()
        {
            // Example: a last check 2.5 days ago gives TotalDays 2.5 > 2 and forces a check, while
            // exactly 2.0 does not.
            if ((DateTime.Now - _autoUpdaterBackend.LastCheckDate).TotalDays > 2)
                ForceCheck();
        }

        private void timer_event_Signaled(object sender, EventArgs e)
        {
            CheckEvery2Days();
        }

        private void UpdateScheduler()
        {
            // 1000 × 60 × 60 × 24 = 86,400,000 ms, one day, so a check fires on the first daily
            // tick after more than two days have passed.
            var timer = new Timer(1000D * 60 * 60 * 24);
            timer.Elapsed += timer_event_Signaled;
            timer.Enabled = true;
            timer.AutoReset = true;
        }

        private void ForceCheck()
        {
            // A check is forced only when no install is pending and the backend is idle, so a
            // request made during a download or extraction is dropped.
            if (_autoUpdaterBackend.ClosingForInstall) return;
            if (_autoUpdaterBackend.UpdateStepOn == UpdateStepOn.Nothing)
                _autoUpdaterBackend.ForceCheckForUpdate();
        }

        protected override void OnCustomCommand(int command)
        {
            base.OnCustomCommand(command);
            // Values other than 130 and 140 match no case and do nothing.
            switch ((SimpleServiceCustomCommands) command)
            {
                case SimpleServiceCustomCommands.UpdateCommand:
                    ForceCheck();
                    break;
                case SimpleServiceCustomCommands.CancelUpdate:
                    CancelUpdate();
                    break;
            }
        }

        private void CancelUpdate()
        {
            EventLog.WriteEntry("Cancel Command Sent. Cancelling current step: " + _autoUpdaterBackend.UpdateStepOn,
                System.Diagnostics.EventLogEntryType.Warning);
            _autoUpdaterBackend.Cancel();
        }


        private void autoUpdaterBackend_ReadyToBeInstalled(object sender, EventArgs e)
        {
            // Nothing is closed or installed unless the backend is still at UpdateReadyToInstall.
            if (_autoUpdaterBackend.UpdateStepOn != UpdateStepOn.UpdateReadyToInstall) return;

            // Both GUI programs are closed before InstallNow so their files are not held open
            // during installation.
            CleanupCcProg();
            CleanupGuiProg();

            EventLog.WriteEntry("Cleanup of GUI Program Completed", System.Diagnostics.EventLogEntryType.Information);

            _autoUpdaterBackend.InstallNow();
        }

        private void CleanupCcProg()
        {
            // An empty result means no such process is running; cleanup logs that and returns.
            var processes = System.Diagnostics.Process.GetProcessesByName("RemoteToPCControlPanel");
            if (processes.Length == 0)
            {
                EventLog.WriteEntry("No GUI found to close.", System.Diagnostics.EventLogEntryType.Information);
                return;
            }

            foreach (var proc in processes)
            {
                try
                {
                    // Kill or WaitForExit can throw if access is denied or the process has already
                    // exited. Both exceptions are swallowed so one process cannot stop the rest,
                    // and finally disposes every handle.
                    proc.Kill();
                    // Kill returns at once; waiting lets go of the files before the install.
                    proc.WaitForExit();
                }
                catch (Win32Exception)
                {
                }
                catch (InvalidOperationException)
                {
                }
                finally
                {
                    proc.Dispose();
                }
            }
        }

        private void autoUpdaterBackend_UpdateSuccessful(object sender, EventArgs e)
        {
            EventLog.WriteEntry("Update Successful", System.Diagnostics.EventLogEntryType.Information);
        }

        private void autoUpdaterBackend_CheckingFailed(object sender, EventArgs e)
        {
            EventLog.WriteEntry("Checking failed. Rolling back update", System.Diagnostics.EventLogEntryType.Warning);
        }

        private void autoUpdaterBackend_DownloadingFailed(object sender, EventArgs e)
        {
            EventLog.WriteEntry("Downloading failed. Rolling back update", System.Diagnostics.EventLogEntryType.Warning);
        }

        private void autoUpdaterBackend_ExtractingFailed(object sender, EventArgs e)
        {
            EventLog.WriteEntry("Extracting failed. Rolling back update", System.Diagnostics.EventLogEntryType.Warning);
            // A second entry records which step the backend was on.
            EventLog.WriteEntry(_autoUpdaterBackend.UpdateStepOn.ToString(), System.Diagnostics.EventLogEntryType.Warning);
        }

        private void autoUpdaterBackend_UpdateFailed(object sender, EventArgs e)
        {
            EventLog.WriteEntry("Update failed. Rolling back update" + _autoUpdaterBackend.UpdateStepOn,
                System.Diagnostics.EventLogEntryType.Warning);
        }

        private void CleanupGuiProg()
        {
            // Same kill-and-wait loop as CleanupCcProg, applied to the tray process.
            var processes = System.Diagnostics.Process.GetProcessesByName("remotetopctray");
            if (processes.Length == 0)
            {
                EventLog.WriteEntry("No GUI found to close.", System.Diagnostics.EventLogEntryType.Information);
                return;
            }

            foreach (var proc in processes)
            {
                try
                {
                    proc.Kill();
                    proc.WaitForExit();
                }
                catch (Win32Exception)
                {
                }
                catch (InvalidOperationException)
                {
                }
                finally
                {
                    proc.Dispose();
                }
            }
        }

        protected override void OnStop()
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ServiceName = "R2PCUpdater";
        }

        /// <summary>
        /// Codes a controller sends with ExecuteCommand; Windows reserves codes below 128 for its
        /// own use.
        /// </summary>
        private enum SimpleServiceCustomCommands
        {
            UpdateCommand = 130,
            CancelUpdate = 140
        }
    }
}
