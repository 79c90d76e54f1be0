/*
 * Handles the executable's command-line mode. Process reads the first argument without regard to
 * case and dispatches to a help, service-control, remote-disable or network-report routine. Its
 * result tells Main whether to stop there or go on to RunService. For most commands the second
 * argument is kept in applicationInstallDirectory, and getInstallDirectory later hands that value,
 * or the executable's folder, to Main. The install, remove, start and end routines look the
 * service up by its display name "DynoServer" through ServiceController and act on the first match
 * only.
 */
using DynoServiceProcess;
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceProcess;

namespace DynoServer
  {
  //------------------------------------------------------------------------------------------------------------------
  //------------------------------------------------------------------------------------------------------------------

  static class CommandLine
    {

    //================================================================================================================
    //================================================================================================================

    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Processes the command line statements if supplied.
    // Parameters:
    //    args is a string array of passed command line statements.
    // Returns:
    //    True if a command line statement was supplied and was processed sucessfully 
    //    otherwise False is returned.
    public static bool Process(string[] args)
      {
      // The result is what Main acts on: true ends the program here, while false lets Main go on
      // to RunService with the same arguments.
      bool result = false;

      // Assumes args holds at least one element; Main only calls Process when args.Length is not
      // zero.
      DynoServer.logger.TYPE_Status("DynoServer command line parameter," + args[0]);
      ShowVersion();

      if (args.Length > 1)
        {
        if ((args[0].ToLower() != "t") && ((args[0].ToLower() != "torpedo")))
          {
          applicationInstallDirectory = args[1];
          }
        }

      // Lower-casing the first argument lets "Install" or "HELP" match the same cases as "install"
      // and "help".
      switch (args[0].ToLower())
        {
        case "h":
        case "?":
        case "help":
          ShowHelp();
          result = true;
          break;

        case "i":
        case "install":
          // The outcome is inverted. Install returns true when no DynoServer service exists, so
          // the result is false and Main goes on to RunService. If the service is already
          // installed, the result is true and Main stops.
          result = !Install();
          break;

        case "fi":
        case "forceinstall":
          // A forced install ignores any second argument. The default path has no drive letter, so
          // it resolves against the root of the current drive.
          applicationInstallDirectory = defaultApplicationInstallDirectory;
          result = !InstallForced();
          break;

        case "r":
        case "remove":
          // Same inversion as install: a successful Remove gives false, so Main goes on to
          // RunService.
          result = !Remove();
          break;

        case "fr":
        case "forceremove":
          // After RunService returns, Main deletes DynoServiceProcess.dll and then this default
          // directory, both found through getInstallDirectory.
          applicationInstallDirectory = defaultApplicationInstallDirectory;
          result = !Remove();
          break;

        case "s":
        case "start":
          // Start and End print their own failures and return nothing, so these commands always
          // end the program here.
          Start();
          result = true;
          break;

        case "e":
        case "end":
          End();
          result = true;
          break;

        case "t":
        case "torpedo":
          // Torpedo needs a second argument, the address; without it the help is shown.
          if (args.Length > 1)
            {
            Torpedo(args[1]);
            }
          else
            {
            ShowHelp();
            Console.Write("\nNo torpedo address found.\n");
            }
          // Torpedo always ends the program, whether or not an address was given.
          result = true;
          break;

        case "n":
        case "netstat":
          NetStat();
          result = true;
          break;

        // An unknown command also returns true, so the program never starts the service on bad
        // input.
        default:
          DynoServer.logger.TYPE_Error("Unrecognised command line parameter");
          ShowHelp();
          Console.Write("\nUnreconised parameter found.\n");
          result = true;
          break;
        }

      return result;
      }



    //================================================================================================================
    //================================================================================================================
    // Private methods
    //================================================================================================================
    //================================================================================================================



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Display version info on console.
    // Parameters:
    //    n/a
    // Returns:
    //    Nothing is returned
    private static void ShowVersion()
      {
      Console.Write("\n\nMiriTor DynoServer Service, version:" + Assembly.GetExecutingAssembly().GetName(false).Version.ToString() + " - " + applicationCopyright + "\n\n");
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Display help info on console.
    // Parameters:
    //    n/a
    // Returns:
    //    Nothing is returned
    private static void ShowHelp()
      {
      // Each option listed here matches one group of case labels in Process, so a new command
      // needs an entry in both places.
      Console.Write("\nUsage: DynoServer [option]\n"
        + "  h | help | ?     => Displays this help.\n"
        + "  i | install      => Copies and installs DynoServer as a service.\n"
        + " fi | forceinstall => Installs DynoServer as a service.\n"
        + "  r | remove       => Removes DynoServer service.\n"
        + " fr | forceremove  => Removes and deletes DynoServer service.\n"
        + "  s | start        => Starts DynoServer service.\n"
        + "  e | end          => Ends DynoServer service.\n"
        + "  t | torpedo      => Disables DynoServer remotely.\n"
        + "  n | netstat      => Generates network adaptor report.\n"
        + "\n");
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Unattended installs DynoServer service.
    // Parameters:
    //    n/a
    // Returns:
    //    True on succes otherwise False is returned
    private static bool Install()
      {
      // Only checks for an existing service; no files are copied here. Returns true when no
      // installed service has a display name exactly equal to "DynoServer". The comparison is
      // case-sensitive.
      try
        {
        ServiceController[] serviceControllers = ServiceController.GetServices();
        foreach (ServiceController serviceController in serviceControllers)
          {
          if (serviceController.DisplayName == "DynoServer")
            {
            Console.Write("\nFAILED TO INSTALL.\nDynoServer is already installed.\n");
            return false;
            }
          }
        return true;
        }
      catch
        {
        // Any exception from enumerating the services lands here, prints this message and returns
        // false.
        Console.Write("\nFAILED TO INSTALL.\nCould not copy required files.\n");
        return false;
        }
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Unattended installs DynoServer service.
    //    (2) Installs/ReInstalls copies after removal of old files.
    // Parameters:
    //    n/a
    // Returns:
    //    True on succes otherwise False is returned
    private static bool InstallForced()
      {
      try
        {
        // An existing DynoServer service stops the forced install before any file is touched. This
        // relies on Process having already set applicationInstallDirectory to the default.
        ServiceController[] serviceControllers = ServiceController.GetServices();
        foreach (ServiceController serviceController in serviceControllers)
          {
          if (serviceController.DisplayName == "DynoServer")
            {
            Console.Write("\nFAILED TO INSTALL.\nDynoServer is already installed.\n");
            return false;
            }
          }
        if (Directory.Exists(applicationInstallDirectory))
          {
          // The recursive delete removes everything already in the install directory, including
          // subfolders.
          Directory.Delete(applicationInstallDirectory, true);
          }

        Directory.CreateDirectory(applicationInstallDirectory);

        // Copies only the top-level files of the current working directory, which is not
        // necessarily the executable's folder. Subfolders are not copied, and existing targets are
        // overwritten.
        string[] localFiles = Directory.GetFiles(Directory.GetCurrentDirectory());
        foreach (string file in localFiles)
          {
          File.Copy(file, Path.Combine(applicationInstallDirectory, Path.GetFileName(file)), true);
          }
        return true;
        }
      catch
        {
        // A failure part-way through leaves whatever was already deleted or copied in place and
        // returns false.
        Console.Write("\nFAILED TO INSTALL.\nCould not copy required files.\n");
        return false;
        }
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Unattended removes DynoServer service.
    // Parameters:
    //    n/a
    // Returns:
    //    True on succes otherwise False is returned
    private static bool Remove()
      {
      // There is no try around GetServices here, so a failure to enumerate propagates up through
      // Process to Main.
      ServiceController[] serviceControllers = ServiceController.GetServices();
      bool installed = false;
      foreach (ServiceController serviceController in serviceControllers)
        {
        if (serviceController.DisplayName == "DynoServer")
          {
          // Set before the stop attempt, so a service that is found but fails to stop still takes
          // the early return false.
          installed = true;
          // A service that refuses to stop is reported and not removed.
          try
            {
            if (serviceController.Status != ServiceControllerStatus.Stopped)
              {
              // The stop is requested but not waited for, so the service may still be stopping
              // when Remove returns.
              serviceController.Stop();
              }
            }
          catch (Exception exception)
            {
            Console.Write("\nFAILED TO REMOVE.\n" + exception.Message + "\n");
            return false;
            }
          break;
          }
        }
      if (!installed)
        {
        Console.Write("\nFAILED TO REMOVE.\nDynoServer is not remove.\n");
        }

      // True only if the service was found and the stop request raised no exception.
      return installed;
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Unattended starts DynoServer service.
    // Parameters:
    //    n/a
    // Returns:
    //    Nothing is returned
    private static void Start()
      {
      // Start requests the start without waiting and reports every failure itself, so the caller
      // gets no status back.
      ServiceController[] serviceControllers = ServiceController.GetServices();
      bool installed = false;
      foreach (ServiceController serviceController in serviceControllers)
        {
        if (serviceController.DisplayName == "DynoServer")
          {
          try
            {
            installed = true;
            // Any state other than Running, including StartPending or Paused, leads to a Start
            // call; a failed Start is reported.
            if (serviceController.Status != ServiceControllerStatus.Running)
              {
              serviceController.Start();
              }
            else
              {
              Console.Write("\nFAILED TO START.\nDynoServer is already running.\n");
              }
            }
          catch (Exception exception)
            {
            Console.Write("\nFAILED TO START.\n" + exception.Message + "\n");
            }
          // Only the first service whose display name matches is acted on.
          break;
          }
        }
      if (!installed)
        {
        Console.Write("\nFAILED TO START.\nDynoServer is not installed.\n");
        }
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Unattended ends DynoServer service.
    // Parameters:
    //    n/a
    // Returns:
    //    Nothing is returned
    public static void End()
      {
      // Public, unlike the other service routines. It is used by Process for the "e" and "end"
      // commands.
      ServiceController[] serviceControllers = ServiceController.GetServices();
      bool installed = false;
      foreach (ServiceController serviceController in serviceControllers)
        {
        if (serviceController.DisplayName == "DynoServer")
          {
          try
            {
            installed = true;
            // Any state other than Stopped, including StopPending, leads to a Stop call; a failed
            // stop is reported.
            if (serviceController.Status != ServiceControllerStatus.Stopped)
              {
              serviceController.Stop();
              }
            else
              {
              Console.Write("\nFAILED TO END.\nDynoServer has already ended.\n");
              }
            }
          catch (Exception exception)
            {
            Console.Write("\nFAILED TO END.\n" + exception.Message + "\n");
            }
          break;
          }
        }
      if (!installed)
        {
        // Reached only when no service with the display name "DynoServer" was found.
        Console.Write("\nFAILED TO END.\nDynoServer is not installed.\n");
        }
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Disables a remote DynoServer using the torpedo function.
    // Parameters:
    //    dynoServerAddress is the IP address of a remote DynoServer.
    // Returns:
    //    Nothing is returned
    private static void Torpedo(string dynoServerAddress)
      {
      // The address is passed to DynoServerPing.Ping as given, without checking it. The
      // confirmation message is printed after Ping returns.
      DynoServerPing.Ping(PingType.torpedoDynoServer, dynoServerAddress);
      Console.Write("\nDynoServer torpedo sent to: " + dynoServerAddress + "\n\n");
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Writes a network adaptor report to the console.
    // Parameters:
    //    n/a
    // Returns:
    //    Nothing is returned
    private static void NetStat()
      {
      // Lists every network interface the system reports, whether it is up or down.
      foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
        {
        Console.WriteLine(ni.Name);
        Console.WriteLine("Operational? {0}", ni.OperationalStatus == OperationalStatus.Up);
        Console.WriteLine("MAC: {0}", ni.GetPhysicalAddress());
        Console.WriteLine("Gateways:");
        foreach (GatewayIPAddressInformation info in ni.GetIPProperties().GatewayAddresses)
          {
          Console.WriteLine("\t{0}", info.Address);
          }
        Console.WriteLine("IP Addresses:");
        foreach (UnicastIPAddressInformation info in ni.GetIPProperties().UnicastAddresses)
          {
          // Each unicast address is printed together with its IPv4Mask value.
          Console.WriteLine("\t{0} / {1}", info.Address, info.IPv4Mask);
          }
        Console.WriteLine();
        }
      // This is the address the service itself would pick; it is cached on the first call within
      // this process.
      Console.WriteLine("Local IP Address = " + DynoServer.getDynoServerIPAddressString());
      }



    //================================================================================================================
    //================================================================================================================
    // Private members
    //================================================================================================================
    //================================================================================================================
    private static string applicationInstallDirectory = null;


 
    //================================================================================================================
    //================================================================================================================
    // Constant section
    //================================================================================================================
    //================================================================================================================
    public const string defaultApplicationInstallDirectory = @"\Program Files\Dyno\DynoServer";
    /// <summary>
    /// Appended to the version banner written by ShowVersion.
    /// </summary>
    public const string applicationCopyright               = "Copyright 2007-2008";



    //================================================================================================================
    //================================================================================================================
    // Public methods
    //================================================================================================================
    //================================================================================================================



    //--------------------------------------------------------------------------------------------------------
    public static string getInstallDirectory()
      {
      // Null or empty falls back to the folder of the running assembly. For example, "s" alone
      // gives the executable's folder, while "r C:\Dyno" gives C:\Dyno.
      if (!String.IsNullOrEmpty(applicationInstallDirectory))
        return applicationInstallDirectory;
      else
        return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      }

    }
  //------------------------------------------------------------------------------------------------------------------
  //------------------------------------------------------------------------------------------------------------------
  }
