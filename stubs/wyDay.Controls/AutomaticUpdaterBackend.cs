// Stand-in for wyDay.Controls' AutomaticUpdaterBackend, which NuGet does not serve: a plain
// updater backend with only what R2PCUpdater uses. The update it offers is the content of the
// "update" folder inside the folder named by the UPDATER_FOLDER environment variable (default:
// "updates" beside the program); the last check date is kept in the file "lastcheck" there.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace wyDay.Controls
{
    public enum UpdateType
    {
        Automatic
    }

    public enum UpdateStepOn
    {
        Nothing,
        Checking,
        UpdateReadyToInstall
    }

    public class AutomaticUpdaterBackend
    {
        private readonly string _folder = Environment.GetEnvironmentVariable("UPDATER_FOLDER")
            ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates");

        public string GUID { get; set; }
        public UpdateType UpdateType { get; set; }
        public string ServiceName { get; set; }
        public bool ClosingForInstall { get; private set; }
        public DateTime LastCheckDate { get; private set; }
        public UpdateStepOn UpdateStepOn { get; private set; }

        public event EventHandler ReadyToBeInstalled;
        public event EventHandler UpdateSuccessful;
        public event EventHandler CheckingFailed;
        public event EventHandler DownloadingFailed;
        public event EventHandler ExtractingFailed;
        public event EventHandler UpdateFailed;

        private string LastCheckFile => Path.Combine(_folder, "lastcheck");
        private string UpdateFolder => Path.Combine(_folder, "update");

        public void Initialize()
        {
            LastCheckDate = File.Exists(LastCheckFile)
                ? DateTime.Parse(File.ReadAllText(LastCheckFile), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                : DateTime.MinValue;
        }

        /// <summary>
        /// The program has started, so it is no longer closing for an install.
        /// </summary>
        public void AppLoaded()
        {
            ClosingForInstall = false;
        }

        public void ForceCheckForUpdate()
        {
            UpdateStepOn = UpdateStepOn.Checking;
            bool updateThere;
            try
            {
                LastCheckDate = DateTime.Now;
                File.WriteAllText(LastCheckFile, LastCheckDate.ToString("o", CultureInfo.InvariantCulture));
                updateThere = Directory.Exists(UpdateFolder) && Directory.EnumerateFileSystemEntries(UpdateFolder).Any();
            }
            catch (Exception)
            {
                UpdateStepOn = UpdateStepOn.Nothing;
                CheckingFailed?.Invoke(this, EventArgs.Empty);
                return;
            }

            UpdateStepOn = updateThere ? UpdateStepOn.UpdateReadyToInstall : UpdateStepOn.Nothing;
            if (updateThere)
                ReadyToBeInstalled?.Invoke(this, EventArgs.Empty);
        }

        public void Cancel()
        {
            UpdateStepOn = UpdateStepOn.Nothing;
        }

        /// <summary>
        /// Copies the update's files over the program's folder and removes the update.
        /// </summary>
        public void InstallNow()
        {
            ClosingForInstall = true;
            try
            {
                foreach (var file in Directory.GetFiles(UpdateFolder, "*", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file.Substring(UpdateFolder.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                }
                Directory.Delete(UpdateFolder, true);
            }
            catch (Exception)
            {
                UpdateStepOn = UpdateStepOn.Nothing;
                ClosingForInstall = false;
                UpdateFailed?.Invoke(this, EventArgs.Empty);
                return;
            }

            UpdateStepOn = UpdateStepOn.Nothing;
            ClosingForInstall = false;
            UpdateSuccessful?.Invoke(this, EventArgs.Empty);
        }
    }
}
