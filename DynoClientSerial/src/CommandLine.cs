/*
 * Handles one command-line word for the DynoClientSerial service. Process prints the version, then
 * dispatches on the first argument to help, install, remove, start or end. The last four look up
 * the service by its display name through the service control manager. The install branch records
 * a directory that getInstallDirectory later returns; when none was recorded, the folder of the
 * running assembly is returned. The boolean from Process is true for help, start, end and unknown
 * words, and for install or remove when those report failure.
 */
using System;
using System.IO;
using System.Reflection;          // For get folder name
using System.ServiceProcess;      // For Control Manager
using System.Collections;         // For Array
using System.Text;                // For ASCII Encoding

namespace DynoClientSerial
{
    static class CommandLine
    {
        #region Constants + Globals
        public const string defaultApplicationInstallDirectory = @"\Program Files\Dyno\DynoClientSerial";
        public const string applicationCopyright = "Copyright 2008";
        /// <summary>
        /// Stays null until Process handles an install word. It then holds args[1] or the default
        /// path, and only getInstallDirectory reads it.
        /// </summary>
        private static string applicationInstallDirectory = null;
        #endregion

        #region Public Functions
        public static string getInstallDirectory()
        {
            // An empty string is treated like null. For example, "install" followed by an empty
            // second argument stores "", and the assembly folder is returned instead.
            if ((null != applicationInstallDirectory) && (0 != applicationInstallDirectory.Length))
            {
                return (applicationInstallDirectory);
            }//End if
            else
            {
                return (Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            }//End else
        }//End getInstallDirectory

        /// <summary>
        /// args must hold at least one element, because args[0] is logged and switched on before
        /// any length check; an empty array throws here. Only the install case looks at args[1],
        /// and any further arguments are ignored.
        /// </summary>
        public static bool Process(String[] args)
        {
            bool returnValue = false;  // Run with interface

            DynoClientSerial.logger.TYPE_Status("DynoClientSerial command line parameter," + args[0]);
            ShowVersion();
            // See what the parameter really is
            switch (args[0].ToLower())
            {
                case "h":     // Help
                case "?":
                case "help":
                    {   // Show Help and end
                        ShowHelp();
                        returnValue = true;  // Generate null GUI
                        break;
                    }//End case
                case "i":     // install
                case "install":
                    {
                        // The second argument is stored as given, without any check that the path
                        // exists or is valid.
                        if (args.Length > 1)
                        {   // Overwrite default applicationInstallDirectory
                            applicationInstallDirectory = args[1];
                        }//End if
                        else
                        {   // Use default applicationInstallDirectory
                            applicationInstallDirectory = defaultApplicationInstallDirectory;
                        }//End else
                        // The result is negated. Install returning true (no service with that name
                        // found) makes Process return false; already installed or an exception
                        // makes it return true.
                        returnValue = !Install();  // Generate null GUI
                        break;
                    }//End case
                case "r":     // remove
                case "remove":
                    {
                        // Negated like the install case: a found service that is stopped, or asked
                        // to stop without error, gives false.
                        returnValue = !Remove();  // Generate null GUI
                        break;
                    }//End case
                case "s":     // start
                case "start":
                    {
                        Start();
                        returnValue = true;  // Generate null GUI
                        break;
                    }//End case
                case "e":     // end
                case "end":
                    {
                        End();
                        returnValue = true;  // Generate null GUI
                        break;
                    }//End case
                default:
                    {
                        // An unknown word is logged as an error, then help is shown, so the
                        // console user sees both the usage text and the message.
                        DynoClientSerial.logger.TYPE_Error("Unrecognised command line parameter");
                        ShowHelp();
                        System.Console.Write("\n" + "Unreconised parameter found." + "\n");
                        returnValue = true;  // Generate null GUI
                        break;
                    }//End default
            }//End switch
            return returnValue;
        }//End Process
        #endregion

        #region Private Functions
        private static void ShowVersion()
        {
            Console.Write("\n\n" + "Example Instruments DynoClientSerial Service, version:" + Assembly.GetExecutingAssembly().GetName(false).Version.ToString() + " - " + applicationCopyright + "\n\n");
        }//End Show Version

        private static void ShowHelp()
        {
            Console.Write("\n" + "Usage: DynoClientSerial [option]" + "\n");
            Console.Write("  h | help | ?  => Displays this help." + "\n");
            Console.Write("  i | install   => Installs DynoClientSerial as a service." + "\n");
            Console.Write("  r | remove    => Removes DynoClientSerial service." + "\n");
            Console.Write("  s | start     => Starts DynoClientSerial service." + "\n");
            Console.Write("  e | end       => Ends DynoClientSerial service." + "\n");
            Console.Write("\n");
        }//End ShowHelp

        private static bool Install()
        {
            try
            {
                // Services are matched by exact, case-sensitive equality on DisplayName. The
                // service name itself is not compared.
                ServiceController[] services = ServiceController.GetServices();
                foreach (ServiceController svc in services)
                {
                    if (svc.DisplayName == "DynoClientSerial")
                    {
                        Console.Write("\n" + "FAILED TO INSTALL." + "\n");
                        Console.Write("DynoClientSerial is already installed." + "\n");
                        return (false);
                    }//End if
                }//End foreach
                // True here means only that no service with this display name is listed. Nothing
                // is copied or registered by this method.
                return (true);
            }
            catch
            {
                // Any exception from listing services ends up here, and the text printed is the
                // same whatever the cause.
                Console.Write("\n" + "FAILED TO INSTALL." + "\n");
                Console.Write("Could not copy required files." + "\n");
                return (false);
            }
        }//End Install

        private static bool Remove()
        {
            ServiceController[] services = ServiceController.GetServices();
            bool serviceFound = false;

            foreach (ServiceController svc in services)
            {
                if (svc.DisplayName == "DynoClientSerial")
                {
                    serviceFound = true;
                    try
                    {
                        // Stop only sends the request and does not wait. The method can return
                        // true while the service is still stopping.
                        if (svc.Status != ServiceControllerStatus.Stopped)
                        {
                            svc.Stop();
                        }//End if
                    }
                    catch (Exception e)
                    {
                        // The service still runs, so it is not removed
                        Console.Write("\n" + "FAILED TO REMOVE." + "\n" + e.Message + "\n");
                        // Returning false here makes Process return true.
                        return (false);
                    }//End catch
                    // Only the first service with a matching display name is acted on.
                    break;
                }//End if
            }//End foreach

            if (!serviceFound)
            {
                Console.Write("\n" + "FAILED TO REMOVE." + "\n");
                Console.Write("DynoClientSerial is not installed." + "\n");
            }//End if

            // True when the service was found and either was already stopped or accepted the stop
            // request. A missing service gives false after the message.
            return (serviceFound);
        }//End remove

        private static void Start()
        {
            ServiceController[] services = ServiceController.GetServices();
            bool serviceFound = false;

            foreach (ServiceController svc in services)
            {
                if (svc.DisplayName == "DynoClientSerial")
                {
                    try
                    {
                        serviceFound = true;
                        // Any status other than Running, including pending states, leads to a
                        // start request. The request is not waited on.
                        if (svc.Status != ServiceControllerStatus.Running)
                        {
                            svc.Start();
                        }//End if
                        else
                        {
                            Console.Write("\n" + "FAILED TO START." + "\n");
                            Console.Write("DynoClientSerial is already running." + "\n");
                        }//End else
                    }
                    catch (Exception e)
                    {
                        // A failed start is only printed. serviceFound stays true, so the "not
                        // installed" message is not added.
                        Console.Write("\n" + "FAILED TO START." + "\n" + e.Message + "\n");
                    }//End catch
                    break;
                }//End if
            }//End foreach

            if (!serviceFound)
            {
                Console.Write("\n" + "FAILED TO START." + "\n");
                Console.Write("DynoClientSerial is not installed." + "\n");
            }//End if
        }//End Start

        private static void End()
        {
            ServiceController[] services = ServiceController.GetServices();
            bool serviceFound = false;

            foreach (ServiceController svc in services)
            {
                if (svc.DisplayName == "DynoClientSerial")
                {
                    serviceFound = true;
                    try
                    {
                        // Any status other than Stopped, including pending states, leads to a stop
                        // request. Unlike Remove, End has no result, so Process returns true
                        // either way.
                        if (svc.Status != ServiceControllerStatus.Stopped)
                        {
                            svc.Stop();
                        }//End if
                        else
                        {
                            Console.Write("\n" + "FAILED TO END." + "\n");
                            Console.Write("DynoClientSerial has already ended." + "\n");
                        }//End else
                    }
                    catch (Exception e)
                    {
                        Console.Write("\n" + "FAILED TO END." + "\n" + e.Message + "\n");
                    }//End catch
                    break;
                }//End if
            }//End foreach

            // Reached when no listed service has the exact display name. The message is printed
            // after the loop, so it appears once.
            if (!serviceFound)
            {
                Console.Write("\n" + "FAILED TO END." + "\n");
                Console.Write("DynoClientSerial is not installed." + "\n");
            }//End if
        }//End End
        #endregion
    }//End Static Class CommandLine
}//End Namespace
