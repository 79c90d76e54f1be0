/*
 * Handles the service's single command-line option: Process logs the first argument, prints the
 * version banner, then dispatches to help or to the Install, Remove, Start and End helpers. Each
 * of those helpers lists the installed Windows services and looks for the first one whose display
 * name is exactly DynoClientUSB, then reports its outcome with console messages. The install
 * command also records a target directory, which getInstallDirectory later prefers over the
 * directory of the running assembly.
 */
using System;
using System.ServiceProcess;
using System.IO;
using System.Reflection;

namespace DynoClientUSB
{
    static class CommandLine
    {
        public const string defaultApplicationInstallDirectory  = "\\Program Files\\Dyno\\DynoClientUSB";
        public const string applicationCopyright                = "Copyright 2008";
        /// <summary>
        /// Set only by the install command and null otherwise, so getInstallDirectory falls back to
        /// the assembly location.
        /// </summary>
        static private string applicationInstallDirectory;

        #region Properties
        public static string getInstallDirectory()
        {
            // An empty string counts as unset, as null does, so "install" with an empty second
            // argument still falls back to the assembly's folder.
            if (applicationInstallDirectory != null && applicationInstallDirectory.Length != 0)
                return applicationInstallDirectory;

            // Strips the file name from the executing assembly's full path, leaving the folder the
            // program runs from.
            return System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
        #endregion

        #region Interface
        /// <summary>
        /// Expects at least one argument. Only args[0] is a command, matched case-insensitively,
        /// and only install reads args[1]. The result is true for help, start, end and unrecognised
        /// options, and for install or remove only when the helper returned false.
        /// </summary>
        public static bool Process(string[] args)
        {
            bool processed = false;
            // Logging and the version banner come before the option is checked, so even an
            // unrecognised option is logged and preceded by the banner.
            DynoClientUSB.logger.TYPE_Status("DynoClientUSB command line parameter," + args[0]);

            ShowVersion();
            switch (args[0].ToLower())
            {
                case "?":
                case "h":
                case "help":
                    ShowHelp();
                    processed = true;
                    break;

                case "i":
                case "install":
                    // For example, "install D:\Tools" stores D:\Tools, while a bare "install"
                    // stores the default path under \Program Files.
                    if (args.Length > 1)
                        applicationInstallDirectory = args[1];
                    else
                        applicationInstallDirectory = defaultApplicationInstallDirectory;

                    // Install returns false when a service named DynoClientUSB already exists or
                    // the service list could not be read, and either case makes processed true.
                    processed = (Install() == false);
                    break;

                case "r":
                case "remove":
                    // Remove returns false when the service is not found or its Stop call threw.
                    processed = (Remove() == false);
                    break;

                case "s":
                case "start":
                    Start();
                    processed = true;
                    break;

                case "e":
                case "end":
                    End();
                    processed = true;
                    break;

                // Unknown options are logged as errors, and the help text is printed ahead of the
                // error line.
                default:
                    DynoClientUSB.logger.TYPE_Error("Unrecognised command line parameter");

                    ShowHelp();
                    Console.Write("\nUnreconised parameter found.\n");
                    processed = true;
                    break;
            }

            return processed;
        }
        #endregion

        #region Utility
        static void ShowVersion()
        {
            // The version number comes from the executing assembly's metadata, not from a constant
            // in this class.
            Console.Write("\n\n" +
                "Northwind Instruments DynoClientUSB Service, version:" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + " - " + applicationCopyright + "\n\n");
        }

        static void ShowHelp()
        {
            Console.Write("\n" +
                "Usage: DynoClientUSB [option]\n" +
                "  h | help | ?  => Displays this help.\n" +
                "  i | install   => Installs DynoClientUSB as a service.\n" +
                "  r | remove    => Removes DynoClientUSB service.\n" +
                "  s | start     => Starts DynoClientUSB service.\n" +
                "  e | end       => Ends DynoClientUSB service.\n" +
                "\n");
        }

        #region Windows Interop
        /// <summary>
        /// Only checks for an existing service. It returns true when no service has the display
        /// name DynoClientUSB, and false when one does or when GetServices throws.
        /// </summary>
        static bool Install()
        {
            try
            {
                ServiceController[] services = ServiceController.GetServices();

                foreach (ServiceController service in services)
                {
                    // The display name comparison is exact and case-sensitive, so a service
                    // registered under a differently cased name is not detected.
                    if (service.DisplayName == "DynoClientUSB")
                    {
                        Console.Write("\nFAILED TO INSTALL.\nDynoClientUSB is already installed.\n");
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                Console.Write("\nFAILED TO INSTALL.\nCould not copy required files.\n");
                return false;
            }
        }

        /// <summary>
        /// Stops the service if it is running and reports whether it was found. A failed Stop is
        /// reported and returns false, so the running service is not removed.
        /// </summary>
        static bool Remove()
        {
            ServiceController[] services = ServiceController.GetServices();
            bool found = false;

            foreach (ServiceController service in services)
            {
                if (service.DisplayName == "DynoClientUSB")
                {
                    found = true;
                    try
                    {
                        // Any status other than Stopped, including pending states, triggers Stop,
                        // and ServiceController.Stop only sends the request without waiting for
                        // the service to stop.
                        if (service.Status != ServiceControllerStatus.Stopped)
                        {
                            service.Stop();
                        }
                    }
                    catch (Exception e)
                    {
                        Console.Write("\nFAILED TO REMOVE.\n" + e.Message + "\n");
                        return false;
                    }
                    // Only the first matching service is handled.
                    break;
                }
            }

            if (!found)
            {
                Console.Write("\nFAILED TO REMOVE.\nDynoClientUSB is not installed.\n");
            }
            return found;
        }

        /// <summary>
        /// Starts the service unless it is already running. A failed Start is reported, and found
        /// is still set, so no "not installed" message follows.
        /// </summary>
        static void Start()
        {
            ServiceController[] services = ServiceController.GetServices();
            bool found = false;

            foreach (ServiceController service in services)
            {
                if (service.DisplayName == "DynoClientUSB")
                {
                    try
                    {
                        found = true;
                        // Any status other than Running, including StopPending, leads to a Start
                        // call, and anything Start throws is caught below.
                        if (service.Status != ServiceControllerStatus.Running)
                        {
                            service.Start();
                        }
                        else
                        {
                            Console.Write("\nFAILED TO START.\nDynoClientUSB is already running.\n");
                        }
                    }
                    catch (Exception e)
                    {
                        Console.Write("\nFAILED TO START.\n" + e.Message + "\n");
                    }
                    break;
                }
            }
            if (!found)
            {
                Console.Write("\nFAILED TO START.\nDynoClientUSB is not installed.\n");
            }

        }

        /// <summary>
        /// Stops the service when its status is anything other than Stopped, including pending
        /// states. A failed stop is reported.
        /// </summary>
        static void End()
        {
            ServiceController[] services = ServiceController.GetServices();
            bool found = false;

            foreach (ServiceController service in services)
            {
                if (service.DisplayName == "DynoClientUSB")
                {
                    found = true;
                    try
                    {
                        if (service.Status != ServiceControllerStatus.Stopped)
                        {
                            service.Stop();
                        }
                        else
                        {
                            // Only a service that is fully Stopped reaches this message.
                            Console.Write("\nFAILED TO END.\nDynoClientUSB has already ended.\n");
                        }
                    }
                    catch (Exception e)
                    {
                        Console.Write("\nFAILED TO END.\n" + e.Message + "\n");
                    }
                    break;
                }
            }
            if (!found)
            {
                Console.Write("\nFAILED TO END.\nDynoClientUSB is not installed.\n");
            }

        }
        #endregion

        #endregion
    }
}
