using System;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

namespace DynoServiceProcess
{
    /// <summary>
    /// Base of every Dyno service. RunService installs or removes the program as a service, or
    /// runs it: Initialize, Start, then wait for the service manager (or Ctrl+C) to stop it.
    /// </summary>
    public abstract class ServiceBase
    {
        protected abstract bool Initialize(string[] Arguments);
        protected abstract void Start();
        protected abstract void Stop();

        /// <summary>
        /// A system shutdown stops the service unless the service says otherwise.
        /// </summary>
        protected virtual void Shutdown()
        {
            Stop();
        }

        protected virtual void Pause()
        {
        }

        /// <summary>
        /// args[0] i/install/fi/forceinstall creates the service, r/remove/fr/forceremove deletes
        /// it; anything else runs serviceType until SIGINT (Stop) or SIGTERM (Shutdown).
        /// </summary>
        public static void RunService(string[] args, string installDirectory, Type serviceType)
        {
            string serviceName = serviceType.Assembly.GetName().Name;
            string command = (args.Length > 0) ? args[0].ToLower() : "";

            switch (command)
            {
                case "i":
                case "install":
                case "fi":
                case "forceinstall":
                    ServiceController.CreateService(serviceName, serviceName, Path.Combine(Path.GetFullPath(installDirectory), serviceName));
                    Console.Write("\n" + serviceName + " installed as a service in " + Path.GetFullPath(installDirectory) + ".\n");
                    return;

                case "r":
                case "remove":
                case "fr":
                case "forceremove":
                    ServiceController.DeleteService(serviceName);
                    Console.Write("\n" + serviceName + " service removed.\n");
                    return;
            }

            ServiceBase service = (ServiceBase)Activator.CreateInstance(serviceType);
            if (!service.Initialize(args))
            {
                Console.Write("\n" + serviceName + " service did not start.\n");
                return;
            }

            ManualResetEventSlim stopped = new ManualResetEventSlim(false);
            using (PosixSignalRegistration onInterrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; service.Stop(); stopped.Set(); }))
            using (PosixSignalRegistration onTerminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; service.Shutdown(); stopped.Set(); }))
            using (PosixSignalRegistration onSuspend = PosixSignalRegistration.Create(PosixSignal.SIGTSTP, context => { context.Cancel = true; service.Pause(); }))
            {
                service.Start();
                stopped.Wait();
            }
        }
    }
}
