/*
 * Runs R2PCUpdater in-process through a subclass that points its event log and update folder into
 * a per-test temporary folder and then calls OnStart. The helpers read the local event log files
 * and poll them until an expected line appears. OfferUpdate places a file under updates/update.
 * Each test expects an installed update to copy that file into the test's base directory. A
 * lastcheck timestamp in the update folder decides what start does: one a day old (or written just
 * now) means no check, while a missing one means a check and install at start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UpdaterService;
using Xunit;

namespace Tests
{
    public class UpdaterServiceTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own GUID-named folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public UpdaterServiceTests()
        {
            // Only updates is created, so the "missing" folder that Service can be pointed at
            // never exists.
            Directory.CreateDirectory(Path.Combine(_folder, "updates"));
        }

        /// <summary>
        /// R2PCUpdater as mono-service hosts it, with its event log and update folder in this
        /// test's own folder.
        /// </summary>
        private class Service : R2PCUpdater
        {
            public Service(string folder, bool updateFolderThere = true)
            {
                // The variables are set before OnStart because they are process-wide and start is
                // where the service picks up its folders.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(folder, "eventlog"));
                Environment.SetEnvironmentVariable("UPDATER_FOLDER", Path.Combine(folder, updateFolderThere ? "updates" : "missing"));
                OnStart(new string[0]);
            }

            public void Command(int command) => OnCustomCommand(command);
        }

        private string EventLog() =>
            string.Join("\n", Directory.GetFiles(Path.Combine(_folder, "eventlog"), "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));

        private bool Logged(string text, int seconds = 10)
        {
            // Polls every 100 ms until the deadline; the folder check comes first because
            // Directory.GetFiles throws when the folder is absent.
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
                if (Directory.Exists(Path.Combine(_folder, "eventlog")) && EventLog().Contains(text))
                    return true;
            return false;
        }

        private void OfferUpdate(string file)
        {
            Directory.CreateDirectory(Path.Combine(_folder, "updates", "update"));
            File.WriteAllText(Path.Combine(_folder, "updates", "update", file), "new version");
        }

        [Fact]
        public void StartWithARecentCheckTriesTheServicesAndDoesNotCheck()
        {
            var lastCheck = Path.Combine(_folder, "updates", "lastcheck");
            // Written in round-trip "o" format, so it parses back exactly.
            File.WriteAllText(lastCheck, DateTime.Now.AddDays(-1).ToString("o"));
            OfferUpdate("not-due.txt");

            new Service(_folder);

            // The start is expected to fail for both services, and each failure is logged.
            Assert.True(Logged("Failed to start service r2pcwserver"));
            Assert.Contains("Failed to start service R2PCHost", EventLog());
            // Gives any check time to run before asserting that none did.
            Thread.Sleep(500);
            Assert.DoesNotContain("Update Successful", EventLog());
            Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "not-due.txt")));
        }

        [Fact]
        public void StartWithAnOldCheckClosesTheProgramsAndInstalls()
        {
            OfferUpdate("installed-at-start.txt");
            var tray = Path.Combine(_folder, "remotetopctray");
            // A copy of /bin/sleep named remotetopctray runs for 60 seconds, so start has a
            // running program to close.
            File.Copy("/bin/sleep", tray);
            var program = Process.Start(tray, "60");
            Thread.Sleep(300);

            new Service(_folder);

            Assert.True(Logged("Update Successful"));
            Assert.True(program.WaitForExit(2000));
            Assert.Contains("No GUI found to close.", EventLog());
            Assert.Contains("Cleanup of GUI Program Completed", EventLog());
            Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installed-at-start.txt")));
            // Installing rewrites lastcheck, so it must parse to a time less than a minute old.
            Assert.True((DateTime.Now - DateTime.Parse(File.ReadAllText(Path.Combine(_folder, "updates", "lastcheck")))).TotalMinutes < 1);
        }

        [Fact]
        public void AFailedCheckIsLogged()
        {
            // The update folder points at a path that does not exist, so the check is expected to
            // fail and roll back.
            new Service(_folder, updateFolderThere: false);

            Assert.True(Logged("Checking failed. Rolling back update"));
        }

        [Fact]
        public void CustomCommandsCheckNowAndCancel()
        {
            // A check time of now keeps start from installing, and the update is offered only
            // after start has logged.
            File.WriteAllText(Path.Combine(_folder, "updates", "lastcheck"), DateTime.Now.ToString("o"));
            var service = new Service(_folder);
            Assert.True(Logged("Failed to start service r2pcwserver"));
            OfferUpdate("installed-on-command.txt");

            service.Command(130);
            service.Command(140);

            Assert.True(Logged("Update Successful"));
            Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installed-on-command.txt")));
            // The cancel arrives after the check finished, so the log names Nothing as the current
            // step.
            Assert.True(Logged("Cancel Command Sent. Cancelling current step: Nothing"));
        }
    }
}
