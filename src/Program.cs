using System.ServiceProcess;

namespace HMSBackup
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
		        // Runs as a Windows service. Starting the executable directly does not start the
		        // backup work.
		        ServiceBase[] ServicesToRun;
		        ServicesToRun = new ServiceBase[] { new HMSBackupService() };
		        ServiceBase.Run(ServicesToRun);
        }
    }
}
