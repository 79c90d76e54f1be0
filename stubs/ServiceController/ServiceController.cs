// Stand-in for the Windows service manager (System.ServiceProcess.ServiceController), which does
// not exist off Windows. Each installed service is a file <name>.service in the folder SERVICES_DIR
// (default: dyno-services under the temp folder) holding its display name and binary; Start runs
// the binary with no arguments and records its process id in <name>.pid, Stop sends that process
// SIGINT, and Status is Running while that process lives.
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        private const int SIGINT = 2;

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);

        private string serviceName;
        private string displayName;
        private string binaryPath;

        private ServiceController(string serviceFile)
        {
            string[] lines = File.ReadAllLines(serviceFile);
            serviceName = Path.GetFileNameWithoutExtension(serviceFile);
            displayName = lines[0];
            binaryPath = lines[1];
        }

        public string DisplayName
        {
            get { return displayName; }
        }

        public ServiceControllerStatus Status
        {
            get { return (runningProcess() != null) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; }
        }

        public static ServiceController[] GetServices()
        {
            string[] serviceFiles = Directory.GetFiles(servicesDirectory(), "*.service");
            ServiceController[] services = new ServiceController[serviceFiles.Length];
            for (int i = 0; i < serviceFiles.Length; i++)
                services[i] = new ServiceController(serviceFiles[i]);
            return services;
        }

        public static void CreateService(string serviceName, string displayName, string binaryPath)
        {
            File.WriteAllLines(Path.Combine(servicesDirectory(), serviceName + ".service"), new string[] { displayName, binaryPath });
        }

        public static void DeleteService(string serviceName)
        {
            File.Delete(Path.Combine(servicesDirectory(), serviceName + ".service"));
            File.Delete(Path.Combine(servicesDirectory(), serviceName + ".pid"));
        }

        public void Start()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(binaryPath);
            startInfo.WorkingDirectory = Path.GetDirectoryName(binaryPath);
            // A service has no console: its output goes nowhere once the starting command ends.
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            Process process = Process.Start(startInfo);
            File.WriteAllText(pidFile(), process.Id.ToString());
        }

        public void Stop()
        {
            Process process = runningProcess();
            if (process == null)
                throw new InvalidOperationException(serviceName + " is not running.");
            kill(process.Id, SIGINT);
        }

        private string pidFile()
        {
            return Path.Combine(servicesDirectory(), serviceName + ".pid");
        }

        private Process runningProcess()
        {
            try
            {
                Process process = Process.GetProcessById(int.Parse(File.ReadAllText(pidFile())));
                if (!process.HasExited && Path.GetFileName(binaryPath) == process.ProcessName)
                    return process;
            }
            catch
            { }
            return null;
        }

        private static string servicesDirectory()
        {
            string directory = Environment.GetEnvironmentVariable("SERVICES_DIR");
            if (String.IsNullOrEmpty(directory))
                directory = Path.Combine(Path.GetTempPath(), "dyno-services");
            Directory.CreateDirectory(directory);
            return directory;
        }
    }
}
