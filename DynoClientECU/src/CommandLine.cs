/*
 * Handles the service's command-line options: help, install, remove, start and end. Process logs
 * and prints the version, dispatches on the first argument without regard to case, and returns
 * true when the program should exit after the command. Every action finds the service through
 * ServiceController.GetServices, matching the display name "DynoClientECU". Install and remove
 * return true to Process only on success, so the program goes on running after a successful
 * install or remove. Start and end always ask Process to exit. The install directory chosen by the
 * install option is kept in a static field and read back by getInstallDirectory.
 */
using System;
using System.ServiceProcess;
using System.Reflection;
using System.IO;
using System.Diagnostics;

using System.Security.AccessControl;

namespace DynoClientECU
{
    static class CommandLine
    {
        /// <summary>
        /// Set only by the install option; stays null otherwise.
        /// </summary>
        private static string applicationInstallDirectory;

        /// <summary>
        /// Returns the directory from the install option when one was set and is not empty;
        /// otherwise returns the folder holding the running assembly.
        /// </summary>
        public static string getInstallDirectory()
        {
            if ((applicationInstallDirectory != null) && (applicationInstallDirectory.Length > 0))
            {
                return applicationInstallDirectory;
            }
            else
            {
                return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
        }

        public const string defaultApplicationInstallDirectory = @"\Program Files\Dyno\DynoClientECU";
        public const string applicationCopyright = "Copyright (c) 2008, 2009 Northwind Instruments";

        public static bool Process(string[] args)
        {
            // True tells the caller to stop after this command; false lets it carry on.
            bool Exit = false;

            DynoClientECU.logger.TYPE_Status("DynoClientECU command line parameter," + args[0]);

            // The version banner is printed for every option, including unrecognised ones.
            ShowVersion();

            // ToLower makes the options case-insensitive, so "HELP" and "Install" match like their
            // lowercase forms.
            switch (args[0].ToLower())
            {
                case "h":
                case "help":
                case "?":
                    ShowHelp();
                    Exit = true;
                    break;

                case "i":
                case "install":
                    if (args.Length > 1)
                    {
                        applicationInstallDirectory = args[1];
                    }
                    else
                    {
                        // With no directory given, install uses the default directory.
                        applicationInstallDirectory = defaultApplicationInstallDirectory;
                    }
                    // A true result from Install means no such service exists yet; inverting it
                    // gives Exit = false, so the caller keeps running.
                    Exit = (!Install());
                    break;

                case "r":
                case "remove":
                    // Remove returns true only when the service was found and its stop did not
                    // throw, so only then does the caller keep running.
                    Exit = (!Remove());
                    break;

                case "s":
                case "start":
                    Start();
                    Exit = true;
                    break;

                case "e":
                case "end":
                    End();
                    Exit = true;
                    break;

                default:
                    DynoClientECU.logger.TYPE_Error("Unrecognised command line parameter");
                    ShowHelp();
                    Console.Write("\nUnreconised parameter found.\n");
                    Exit = true;
                    break;
            }
            return Exit;
        }


        private static void ShowVersion()
        {
            System.Console.Write("\n\nNorthwind Instruments DynoClientECU Service, version:" + Assembly.GetExecutingAssembly().GetName(false).Version.ToString() + " - " + applicationCopyright + "\n\n");
        }

        private static void ShowHelp()
        {
            System.Console.Write("\nUsage: DynoClientECU [option]\n" +
                                     "  h | help | ?  => Displays this help.\n" +
                                     "  i | install   => Installs DynoClientECU as a service.\n" +
                                     "  r | remove    => Removes DynoClientECU service.\n" +
                                     "  s | start     => Starts DynoClientECU service.\n" +
                                     "  e | end       => Ends DynoClientECU service.\n\n");
        }

        /// <summary>
        /// Scans the installed services only for one with the display name; it returns false if one
        /// exists, and false if listing the services throws.
        /// </summary>
        private static bool Install()
        {
            try
            {
                ServiceController[] services = ServiceController.GetServices();

                foreach (ServiceController service in services)
                {
                    if (service.DisplayName == "DynoClientECU")
                    {
                        System.Console.Write("\nFAILED TO INSTALL.\n" + "DynoClientECU is already installed.\n");
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                System.Console.Write("\nFAILED TO INSTALL.\n" + "Could not copy required files.\n");
                return false;
            }
        }

        /// <summary>
        /// Stops the matching service if it is running and returns whether it was found and
        /// stopped. A failed Stop is reported, and the service is not removed.
        /// </summary>
        private static bool Remove()
        {
            ServiceController[] services = ServiceController.GetServices();
            bool DynoClientECUFound = false;

            // Only the first service with the matching display name is handled, because of the
            // break after it.
            foreach (ServiceController service in services)
            {
                if (service.DisplayName == "DynoClientECU")
                {
                    DynoClientECUFound = true;

                    try
                    {
                        // An already stopped service is not stopped again, and that still counts
                        // as success.
                        if (service.Status != ServiceControllerStatus.Stopped)
                        {
                            service.Stop();
                        }
                    }
                    catch (Exception e)
                    {
                        // The service still runs, so it is not removed.
                        System.Console.Write("\nFAILED TO REMOVE.\n" + e.Message + "\n");
                        return false;
                    }
                    break;
                }
            }
            if (!DynoClientECUFound)
            {
                System.Console.Write("\nFAILED TO REMOVE.\n" + "DynoClientECU is not installed.\n");
            }
            return DynoClientECUFound;
        }

        /// <summary>
        /// Start and End send a request without waiting for the service to reach the new state.
        /// A failed request is reported.
        /// </summary>
        private static void Start()
        {
            ServiceController[] services = ServiceController.GetServices();
            bool DynoClientECUFound = false;

            foreach (ServiceController service in services)
            {
                if (service.DisplayName == "DynoClientECU")
                {
                    try
                    {
                        DynoClientECUFound = true;

                        // Start is requested from any status other than Running, including Stopped
                        // and the pending states.
                        if (service.Status != ServiceControllerStatus.Running)
                        {
                            service.Start();
                        }
                        else
                        {
                            System.Console.Write("\nFAILED TO START.\n" + "DynoClientECU is already running.\n");
                        }
                    }
                    catch (Exception e)
                    {
                        System.Console.Write("\nFAILED TO START.\n" + e.Message + "\n");
                    }
                    break;
                }
            }
            if (!DynoClientECUFound)
            {
                System.Console.Write("\nFAILED TO START.\n" + "DynoClientECU is not installed.\n");
            }
        }

        private static void End()
        {
            ServiceController[] services = ServiceController.GetServices();
            bool DynoClientECUFound = false;

            foreach (ServiceController service in services)
            {
                if (service.DisplayName == "DynoClientECU")
                {
                    DynoClientECUFound = true;

                    try
                    {            
                        // Stop is requested from any status other than Stopped; an already stopped
                        // service only gets a message.
                        if (service.Status != ServiceControllerStatus.Stopped)
                        {
                            service.Stop();
                        }
                        else
                        {
                            System.Console.Write("\nFAILED TO END.\n" + "DynoClientECU has already ended.\n");
                        }
                    }
                    catch (Exception e)
                    {
                        System.Console.Write("\nFAILED TO END.\n" + e.Message + "\n");
                    }
                    break;
                }
            }
            if (!DynoClientECUFound)
            {
                System.Console.Write("\nFAILED TO END.\n" + "DynoClientECU is not installed.\n");

            }
        }
    }
}
