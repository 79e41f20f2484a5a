using System.ServiceProcess;

namespace UpdaterService
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            // Hosts the updater as this process's only service.
            ServiceBase.Run(new ServiceBase[] { new R2PCUpdater() });
        }
    }
}
