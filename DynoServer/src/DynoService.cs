using DynoServiceProcess;
using System;
using System.IO;

namespace DynoServer
  {
  //------------------------------------------------------------------------------------------------------------------
  //------------------------------------------------------------------------------------------------------------------

  public class DynoService : DynoServiceProcess.ServiceBase
    {
    //================================================================================================================
    //================================================================================================================

    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) If command line parameters exists they the Command Line Argument Process function 
    // Parameters:
    //    args is a string array of command line parameters.
    // Returns:
    //    Nothing is returned
    public static void Main(string[] args)
      {
      // Do we need to check the parameter list
      if (args.Length != 0)
        if (CommandLine.Process(args))
          return;

      // Run the service
      RunService(args, CommandLine.getInstallDirectory(), typeof(DynoService));

      // Remove remaining directory for force remove
      if ((args.Length > 0) && ((args[0] == "fr") || (args[0] == "forceremove")))
        {
        // Retries until the file is gone, because the DLL may still be held open just after the
        // service stops; after 10 seconds of a locked file it is left to the folder delete below.
        DateTime giveUp = DateTime.Now.AddSeconds(10);
        while (File.Exists(CommandLine.getInstallDirectory() + "\\DynoServiceProcess.dll"))
          {
          try { File.Delete(CommandLine.getInstallDirectory() + "\\DynoServiceProcess.dll"); }
          catch
            {
            if (DateTime.Now > giveUp)
              break;
            System.Threading.Thread.Sleep(100);
            }
          }

        // Remove install directory if not already done
        if (Directory.Exists(CommandLine.getInstallDirectory()))
          Directory.Delete(CommandLine.getInstallDirectory(), true);
        }
      }



    //================================================================================================================
    //================================================================================================================
    // Protected methods
    //================================================================================================================
    //================================================================================================================

    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Initialises the service.
    // Parameters:
    //    Arguments is a string array of service arguments.
    // Returns:
    //    True is always returned
    protected override bool Initialize(string[] Arguments)
      {
      // No start-up arguments are used; returning true always lets the service start.
      return true;
      }

    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Starts the service
    // Parameters:
    //    n/a
    // Returns:
    //    Nothing is returned
    protected override void Start()
      {
      DynoServer.logger.TYPE_Action("*** Service started ***");
      // Only sets the core thread to start and returns at once; the real work happens on that
      // thread.
      DynoServer.start();
      }

    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Stops the service
    // Parameters:
    //    n/a
    // Returns:
    //    Nothing is returned
    protected override void Stop()
      {
      DynoServer.logger.TYPE_Action("*** Service stopped ***");
      // Stop only requests termination and does not wait for the core thread to finish.
      DynoServer.stop();
      }

    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Shutsdown the service
    // Parameters:
    //    n/a
    // Returns:
    //    Nothing is returned
    protected override void Shutdown()
      {
      DynoServer.logger.TYPE_Action("*** Service shutdown ***");
      // Shutdown is handled the same as Stop.
      DynoServer.stop();
      }


    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Pausing takes no action.
    // Parameters:
    //    n/a
    // Returns:
    //    Nothing is returned
    protected override void Pause()
      {
      }

    }
  }
