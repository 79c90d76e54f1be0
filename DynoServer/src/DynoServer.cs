/*
 * Runs the server's supervising loop and the connection core it switches on and off.
 * DynoServer.coreThread, started through a ThreadControl, pings every 500 ms with its current
 * mode. It enables itself and starts DynoServerCore once the ping listener finds the network
 * quiet, and stops the core when the listener returns a disable or torpedo request.
 * DynoServerCore's own thread opens one Discovery port per allocated port number. It then holds
 * registration and server-connection lists that other threads attach to and detach from under two
 * lock objects until the core is stopped. A report of counts, mode and address is logged about
 * every two seconds from the supervising loop.
 */
using DynoServiceProcess;
using System;
using System.Collections;
using System.Reflection;
using System.Threading;

namespace DynoServer
  {
  //------------------------------------------------------------------------------------------------------------------
  //------------------------------------------------------------------------------------------------------------------

  static class DynoServer
    {
    //================================================================================================================
    //================================================================================================================

    public enum DynoServerModeStates { DynoServer_Enabled
                                      ,DynoServer_Disabled
                                      ,DynoServer_Torpedoed
                                      ,DynoServer_ShutDown };



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Returns DynoServer runtime in seconds.
    // Parameters:
    //    n/a
    // Returns:
    //    Unsigned integer with DynoServer runtime is returned
    public static uint getDynoServerRuntime()
      {
      // Whole seconds since the class was initialised. The elapsed ticks are divided by
      // TicksPerSecond and the remainder dropped, so 90.7 seconds gives 90.
      return (uint)((System.DateTime.Now.Ticks - DynoServer_startTime) / System.TimeSpan.TicksPerSecond);
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Returns DynoServer IP address as string for n.n.n.n.
    // Parameters:
    //    n/a
    // Returns:
    //    IP address is returned as unsigned integer.
    public static UInt32 getDynoServerIPAddress()
      {
      string ipv4 = getDynoServerIPAddressString();

      // The string always comes from getDynoServerIPAddressString, so it has four dotted parts,
      // each of which fits in a byte.
      string[] strIp4s = ipv4.Split('.');

      // DynoIPv4 address
      return Convert.ToByte(strIp4s[3]) + (Convert.ToByte(strIp4s[2]) * 0x100u) + (Convert.ToByte(strIp4s[1]) * 0x0000010000u) + (Convert.ToByte(strIp4s[0]) * 0x00000001000000u);
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Returns DynoServer IP address as string for n.n.n.n.
    // Parameters:
    //    n/a
    // Returns:
    //    IP address is returned as string.
    public static string getDynoServerIPAddressString()
      {
      // The address is looked up once and then served from dynoServerIPv4Address on every later
      // call.
      if ((dynoServerIPv4Address == null) || (dynoServerIPv4Address == ""))
        {
        foreach (var networkInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
          {
          // Only interfaces that are up and whose names contain one of these two phrases are
          // considered.
          if (   (networkInterface.Name.Contains("Local Area Connection")
                 || networkInterface.Name.Contains("Wireless Network Connection"))
              && networkInterface.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
            {

            foreach (var channelInfo in networkInterface.GetIPProperties().UnicastAddresses)
              {
              if (channelInfo.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                dynoServerIPv4Address = channelInfo.Address.ToString();
                // This break leaves only the inner loop over addresses; the check below then ends
                // the search over interfaces.
                break;
                }
              }
            }
          if ((dynoServerIPv4Address != null) && (dynoServerIPv4Address != ""))
            {
            break;
            }           
          }
        }

      if ((dynoServerIPv4Address == null) || (dynoServerIPv4Address == ""))
        {
        dynoServerIPv4Address = "127.0.0.1";
        }

      return dynoServerIPv4Address;
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Returns DynoServer IP address for n.n.n.n.
    // Parameters:
    //    n/a
    // Returns:
    //    IP address is returned as an IPAddress object.
    public static System.Net.IPAddress getDynoServerIPAddressObject()
      {
      string ipv4 = getDynoServerIPAddressString();

      string[] strIp4s = ipv4.Split('.');

      return new System.Net.IPAddress(Convert.ToByte(strIp4s[0]) + (Convert.ToByte(strIp4s[1]) * 0x100u) + (Convert.ToByte(strIp4s[2]) * 0x0000010000u) + (Convert.ToByte(strIp4s[3]) * 0x00000001000000u));
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Starts the DynoServer core thread.
    // Parameters:
    //    n/a
    // Returns:
    //    Nothing is returned
    public static void start()
      {
      // Only sets the status on the ThreadControl that wraps coreThread; it returns without
      // waiting for the thread.
      thread_DynoServer.ThreadStatus = ThreadControl.THREAD_STATUS.Start;
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Stops the DynoServer core thread.
    // Parameters:
    //    n/a
    // Returns:
    //    Nothing is returned
    public static void stop()
      {
      // coreThread checks for this status once per 500 ms pass, so the loop ends within about one
      // pass. stop() itself does not wait for it.
      thread_DynoServer.ThreadStatus = ThreadControl.THREAD_STATUS.RequestToTerminated;
      }



    //================================================================================================================
    //================================================================================================================
    // Private methods
    //================================================================================================================
    //================================================================================================================




    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) DynoServer core thread
    //        a) Starts the DynoServer ping.
    //        b) If no ping received from an active DynoServer, create a DynoServerCore instance and enable it.
    //           Else check if an enable or disable is requested.
    //        c) Terminate DynoServerCore instance if created when exiting because of external request.
    // Parameters:
    //    n/a
    // Returns:
    //    Nothing is returned
    private static void coreThread()
      {
      // The mode starts as Disabled, so a freshly started server pings as disabled and waits for a
      // quiet network before enabling itself.
      thread_DynoServer.ThreadStatus = ThreadControl.THREAD_STATUS.Running;

      dynoServerVersion = AssemblyName.GetAssemblyName(Assembly.GetExecutingAssembly().Location).Version.ToString();
      // timeout grows by 500 on each disabled pass, and runTimeout is the limit it must exceed
      // before the network is checked. With the normal limit of 2000, the check happens on the
      // fifth pass, at 2500, about 2.5 s in.
      int timeout = 0;
      int runTimeout = 2000;

      DynoServerPing dynoServerPing = new DynoServerPing();
      dynoServerPing.start();

      while (thread_DynoServer.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated)
        {
        switch (dynoServerMode)
          {
          case DynoServerModeStates.DynoServer_Disabled:
          case DynoServerModeStates.DynoServer_Torpedoed:
            DynoServerPing.Ping(PingType.disabledDynoServer, getDynoServerIPAddressString());
            timeout += 500;
            // If the network is quiet, the server enables itself and starts the core. If not, a
            // raised limit is lowered by 500 per check, down to no less than 2000.
            if (timeout > runTimeout)
              {
              timeout = 0;
              if (dynoServerPing.networkIsQuiet())
                {
                dynoServerMode = DynoServerModeStates.DynoServer_Enabled;
                runTimeout = 2000;
                DynoServerCore.start();
                }
              else
                {
                // After a torpedo the limit is 20000, so the first check waits 41 passes, about
                // 20.5 s. Each failed check then shortens the wait: 19500, 19000 and so on, down
                // to 2000.
                if (runTimeout > 2000)
                  {
                  runTimeout -= 500;
                  if (runTimeout < 2000)
                    runTimeout = 2000;
                  }
                }
              }
            break;

          case DynoServerModeStates.DynoServer_Enabled:
            DynoServerPing.Ping(PingType.enabledDynoServer, getDynoServerIPAddressString());
            // The mode is replaced by whatever the ping listener reports. Only Disabled and
            // Torpedoed stop the core; any other value leaves it running.
            dynoServerMode = dynoServerPing.requestToDisableDynoServer();
            switch (dynoServerMode)
              {
              case DynoServerModeStates.DynoServer_Disabled:
                timeout = 0;
                runTimeout = 2000;
                DynoServerCore.stop();
                break;

              case DynoServerModeStates.DynoServer_Torpedoed:
                timeout = 0;
                // The longer limit keeps a torpedoed server disabled for about 20 s before it
                // checks the network again.
                runTimeout = 20000; // Extended timeout at runtime
                DynoServerCore.stop();
                break;
              }
            break;
          }

        // The current limit is passed on so the periodic report can show it.
        doPeriodicTasks(runTimeout);
        Thread.Sleep(500);
        }

      // The ping is stopped first. The core is stopped only if it was running, which is the case
      // only in Enabled mode.
      dynoServerPing.stop();
      if (dynoServerMode == DynoServerModeStates.DynoServer_Enabled)
        DynoServerCore.stop();

      dynoServerMode = DynoServerModeStates.DynoServer_ShutDown;
      // Setting the counter to its trigger value makes the following call write a final report at
      // once, showing the ShutDown mode and a RunTimeout of 0.
      timer_2sec = timer_2sec_TRIGGER;
      doPeriodicTasks(0);

      thread_DynoServer.ThreadStatus = ThreadControl.THREAD_STATUS.Terminated;
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Private static functions which will be called by the DynoServer core thread.
    //        About every 2 seconds this function runs.
    //        a) Writes a report
    // Parameters:
    //    n/a
    // Returns:
    //    Nothing is returned
    private static void doPeriodicTasks(int runTimeTimeout)
      {
      try
        {

        // This is called once per 500 ms pass, so with the trigger at 4 a report is written about
        // every 2 s.
        timer_2sec++;
        if (timer_2sec >= timer_2sec_TRIGGER)
          {
          timer_2sec = 0;

          uint serverRuntime = getDynoServerRuntime();

          // Runtime is also shown in whole days, seconds divided by 86400; for example, 200000 s
          // shows 2 days.
          logger.TYPE_Report("DynoServer Report ->" + System.DateTime.Now.TimeOfDay.ToString() +
                             "\n\nConsumer count ......... = " + DynoServerCore.serverConnections_ConsumerCount +
                             "\nProducer count ......... = " + DynoServerCore.serverConnections_ProducerCount +
                             "\nRegistrations .......... = " + DynoServerCore.getNumberOfRegistrations() +
                             "\nServerConnections ...... = " + DynoServerCore.getServerConnectionCount() +
                             "\n\nServer version ......... = " + dynoServerVersion +
                             "\nServer Mode is ......... = " + dynoServerMode +
                             "\nServer IPaddress ....... = " + getDynoServerIPAddressString() +
                             "\nServer RunTimeout is ... = " + runTimeTimeout +
                             "\nServer Runtime is ...... = " + serverRuntime +
                                                " -> " + (serverRuntime / (60 * 60 * 24)) + " days" +
                             "\n\nEnabled Server IPaddress = " + DynoServerPing.getEnabledDynoServerIPAddressString()
                            );
          }
        }
      catch (Exception exception)
        {
        // Every comma in the exception text becomes '-', so it stays clear of the comma-separated
        // fields these log messages use.
        logger.TYPE_Error("doPeriodicTasks() failed.," + exception.ToString().Replace(',', '-'));
        }
      }



    //================================================================================================================
    //================================================================================================================
    // Private members
    //================================================================================================================
    //================================================================================================================

    public const byte DYNO_VERSION_MAJOR = VersionControl.versionMajor;
    /// <summary>
    /// Version parts come from the VersionControl constants.
    /// </summary>
    public const byte DYNO_VERSION_MINOR = VersionControl.versionMinor;
    public const byte DYNO_VERSION_BUILD = VersionControl.versionSub;

    /// <summary>
    /// openConnections creates and starts one Discovery port for each number in this array.
    /// </summary>
    public static ushort[] allocatedDiscoveryPorts = { 52123, 59748, 63123 };
    public static ushort dynoServerPingPort = 62987;
    /// <summary>
    /// An empty value means the address has not been looked up yet; see
    /// getDynoServerIPAddressString.
    /// </summary>
    private static string dynoServerIPv4Address = "";

    public static Logger logger = new Logger(4);

    /// <summary>
    /// Binds coreThread to the ThreadControl that start() and stop() drive.
    /// </summary>
    private static ThreadControl thread_DynoServer = new ThreadControl("DynoServer", coreThread);

    /// <summary>
    /// Shared by coreThread and the periodic report; it is only written from coreThread.
    /// </summary>
    private static DynoServerModeStates dynoServerMode = DynoServerModeStates.DynoServer_Disabled;
    /// <summary>
    /// Captured when the class is initialised, which is the zero point for getDynoServerRuntime.
    /// </summary>
    private static long DynoServer_startTime = System.DateTime.Now.Ticks;
    private static int timer_2sec = 0;
    /// <summary>
    /// Number of 500 ms passes between reports.
    /// </summary>
    private const int timer_2sec_TRIGGER = 4;

    /// <summary>
    /// Set at the start of coreThread, before any report can be written.
    /// </summary>
    private static string dynoServerVersion;
    }
  //------------------------------------------------------------------------------------------------------------------
  //------------------------------------------------------------------------------------------------------------------

  static class DynoServerCore
    {
    //================================================================================================================
    //================================================================================================================

    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Starts the DynoServerCore thread.
    // Parameters:
    //    n/a
    // Returns:
    //    Nothing is returned
    public static void start()
      {
      // Called by DynoServer.coreThread when the server enables itself.
      thread_DynoServerCore.ThreadStatus = ThreadControl.THREAD_STATUS.Start;
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Stops the DynoServerCore thread.
    // Parameters:
    //    n/a
    // Returns:
    //    Nothing is returned
    public static void stop()
      {
      // Called when the server is disabled, torpedoed or shutting down while enabled. The core
      // thread closes all connections on its next 500 ms check.
      thread_DynoServerCore.ThreadStatus = ThreadControl.THREAD_STATUS.RequestToTerminated;
      }



    //Procedure: -------------------------------------------------------------------------------------------------
    //    (1) Returns the current count of ServerRegistrations.
    // Parameters:
    //    n/a
    // Returns:
    //    Returns the integer count result.
    public static int getNumberOfRegistrations()
      {
      // Reads the list without taking the registration lock. Returns 0 while the list is null,
      // before the core opens it or after it closes it.
      if (registrationConnections == null)
        return 0;
      else
        return registrationConnections.Count;
      }



    //================================================================================================================
    //================================================================================================================
    // Private methods
    //================================================================================================================
    //================================================================================================================

    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) DynoServerCore thread
    //        a) Opens the connections.
    //        b) Waits until termination is requested.
    //        c) Closes the connections.
    // Parameters:
    //    n/a
    // Returns:
    //    Nothing is returned
    private static void coreThread()
      {
      // The lists exist only between openConnections and closeConnections, so attach calls made
      // outside that window are refused.
      thread_DynoServerCore.ThreadStatus = ThreadControl.THREAD_STATUS.Running;

      openConnections();
      while (thread_DynoServerCore.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated)
        {
        System.Threading.Thread.Sleep(500);
        }
      closeConnections();

      thread_DynoServerCore.ThreadStatus = ThreadControl.THREAD_STATUS.Terminated;
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) DynoServer ports
    //        a) Opens the Dyno Discovery, Node and Name server ports.
    // Parameters:
    //    n/a
    // Returns:
    //    Nothing is returned
    private static void openConnections()
      {
      try
        {
        // New lists are made on each core start, so nothing is carried over from an earlier
        // enabled period.
        discoveryPorts = new ArrayList();
        discoveryPorts.Clear();

        // Each list is swapped in under its own lock, so attach and detach calls see either null
        // or the new list.
        lock (registrationConnectionsLockHandle)
          {
          registrationConnections = new ArrayList();
          registrationConnections.Clear();
          }

        lock (serverConnectionsLockHandle)
          {
          serverConnections       = new ArrayList();
          serverConnections.Clear();
          }

        // All ports are constructed before any is started. If a constructor throws, the catch
        // below logs the error, none of the ports are started, and the thread still goes on to
        // wait for termination.
        foreach (ushort port in DynoServer.allocatedDiscoveryPorts)
          {
          // New discovery port(socket) initialise and open.
          discoveryPorts.Add(new Discovery(port));
          }

        foreach (Discovery discoveryPort in discoveryPorts)
          {
          // Starts discovery port.
          discoveryPort.startThread();
          }
        }

      catch (Exception exception)
        {
        DynoServer.logger.TYPE_Error("openConnections() failed.," + exception.ToString().Replace(',', '-'));
        }
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) DynoServer ports
    //        a) Closes the Dyno Discovery, Node and Name server ports.
    // Parameters:
    //    n/a
    // Returns:
    //    Nothing is returned
    private static void closeConnections()
      {
      try
        {
        // Closing runs in a fixed order: discovery ports, then registrations, then server
        // connections, each list under its own lock.
        foreach (Discovery discoveryPort in discoveryPorts)
          {
          // Stops discovery port.
          discoveryPort.stopThread();
          }

        discoveryPorts.Clear();
        discoveryPorts = null;

        DynoServer.logger.TYPE_Debug("DiscoveryPorts Closed");

        lock (registrationConnectionsLockHandle)
          {
          if (registrationConnections.Count > 0)
            {
            DynoServer.logger.TYPE_Debug("RegistrationConnections Closing," + registrationConnections.Count + ",connections");

            foreach (Registration registrationConnection in registrationConnections)
              {
              // Stop registraion connection
              registrationConnection.stopThread();
              }
            }

          registrationConnections.Clear();
          // Setting the list to null makes later attach calls fail and makes the counts read 0.
          registrationConnections = null;

          DynoServer.logger.TYPE_Debug("RegistrationConnections Closed");
          }

        lock (serverConnectionsLockHandle)
          {
          // getServerConnectionCount takes the same lock again; C# locks are re-entrant on the
          // same thread, so this does not block.
          if (getServerConnectionCount() > 0)
            {
            DynoServer.logger.TYPE_Debug("ServerConnections Closing," + getServerConnectionCount() + ",connections");

            foreach (ServerConnection serverConnection in serverConnections)
              {
              // Stop all server connection
              serverConnection.stopThread();
              }
            }

          serverConnections.Clear();
          // The consumer and producer counters are not reset here; they change only through attach
          // and detach.
          serverConnections = null;

          DynoServer.logger.TYPE_Debug("ServerConnections Closed");
          }
        }

      catch (Exception exception)
        {
        DynoServer.logger.TYPE_Error("closeConnections() failed.," + exception.ToString().Replace(',', '-'));
        }
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) connectionAddToArray
    // Parameters:
    //    connectionToAdd
    // Returns:
    //    Nothing is returned
    public static void registrationConnectionAttach(Registration connectionToAttach)
      {
      try
        {
        lock (registrationConnectionsLockHandle)
          {
          // Refuses null connections, duplicates, and any attach while the core has no list. Each
          // refusal is logged as an error.
          if ((connectionToAttach != null) && (registrationConnections != null) && !registrationConnections.Contains(connectionToAttach))
            registrationConnections.Add(connectionToAttach);
          else
            DynoServer.logger.TYPE_Error("registrationConnectionAttach() failed.");
          }
        }

      catch (Exception exception)
        {
        DynoServer.logger.TYPE_Error("registrationConnectionAttach() failed.," + exception.ToString().Replace(',', '-'));
        }
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) connectionRemoveFromArray
    // Parameters:
    //    connectionToRemove
    // Returns:
    //    Nothing is returned
    public static void registrationConnectionDetach(Registration connectionToDetach)
      {
      try
        {
        lock (registrationConnectionsLockHandle)
          {
          // When the list is null, the detach is ignored without logging. A null or unknown
          // connection is logged.
          if (registrationConnections != null)
            {
            if ((connectionToDetach != null) && registrationConnections.Contains(connectionToDetach))
              registrationConnections.Remove(connectionToDetach);
            else
              DynoServer.logger.TYPE_Error("registrationConnectionDetach() failed.");
            }
          }
        }

      catch (Exception exception)
        {
        DynoServer.logger.TYPE_Error("registrationConnectionDetach() failed.," + exception.ToString().Replace(',', '-'));
        }
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) connectionAddToArray
    // Parameters:
    //    connectionToAdd
    // Returns:
    //    Nothing is returned
    public static void serverConnectionAttach(ServerConnection connectionToAttach)
      {
      try
        {
        lock (serverConnectionsLockHandle)
          {
          // The connection is added once, and the matching type counter is raised under the same
          // lock. A connection of an unknown type is added but not counted.
          if ((connectionToAttach != null) && (serverConnections != null) && !serverConnections.Contains(connectionToAttach))
            {
            serverConnections.Add(connectionToAttach);

            switch (connectionToAttach.ConnectionType)
              {
              case DiscoveryData.ClientTypes.Consumer:
                ++serverConnections_ConsumerCount;
                break;

              case DiscoveryData.ClientTypes.Producer:
                ++serverConnections_ProducerCount;
                break;

              default:
                DynoServer.logger.TYPE_Error("serverConnectionAttach() failed - Attaching unknown type.");
                break;
              }
            }
          else
            DynoServer.logger.TYPE_Error("serverConnectionAttach() failed.");
          }
        }

      catch (Exception exception)
        {
        DynoServer.logger.TYPE_Error("serverConnectionAttach() failed.," + exception.ToString().Replace(',', '-'));
        }
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) connectionRemoveFromArray
    // Parameters:
    //    connectionToRemove
    // Returns:
    //    Nothing is returned
    public static void serverConnectionDetach(ServerConnection connectionToDetach)
      {
      try
        {
        lock (serverConnectionsLockHandle)
          {
          // Removal happens only if the list exists and holds the connection.
          if ((serverConnections != null) && serverConnections.Contains(connectionToDetach))
            {
            serverConnections.Remove(connectionToDetach);
            }

          // The counter change below depends only on the connection not being null, not on whether
          // the removal above happened.
          if (connectionToDetach != null)
            {
            switch (connectionToDetach.ConnectionType)
              {
              case DiscoveryData.ClientTypes.Consumer:
                --serverConnections_ConsumerCount;
                break;

              case DiscoveryData.ClientTypes.Producer:
                --serverConnections_ProducerCount;
                break;

              default:
                DynoServer.logger.TYPE_Error("serverConnectionDetach() failed - Detaching unknown type.");
                break;
              }

            }
          else
            DynoServer.logger.TYPE_Error("serverConnectionDetach() failed.");
          }
        }

      catch (Exception exception)
        {
        DynoServer.logger.TYPE_Error("serverConnectionDetach() failed.," + exception.ToString().Replace(',', '-'));
        }
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) getConnectionFromHandle
    // Parameters:
    //    unsigned int Handle to search for in ServerConnection array.
    // Returns:
    //    Reference to ServerConnection associated with found handle.
    //    Null returned if handle was not found.
    public static ServerConnection getConnectionFromHandle(ushort Handle)
      {
      // Linear search under the server-connection lock; the first connection with a matching
      // handle is returned.
      try
        {
        lock (serverConnectionsLockHandle)
          {
          if (serverConnections != null)
            {
            foreach (ServerConnection serverConnection in serverConnections)
              {
              if (serverConnection.ConnectionHandle == Handle)
                {
                return serverConnection;
                }
              }
            }
          }
        }

      catch (Exception exception)
        {
        DynoServer.logger.TYPE_Error("getConnectionFromHandle(," + Handle + ",) failed.," + exception.ToString().Replace(',', '-'));
        }

      // Reached both on a miss and after an exception, so each of those cases logs this status and
      // returns null.
      DynoServer.logger.TYPE_Status("getConnectionFromHandle(," + Handle + ",) was not found.");

      return null;
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) Returns the number of server connections running for authenticated consumers or producers.
    // Parameters:
    //    n/a
    // Returns:
    //    The number of server connections as an integer.
    public static int getServerConnectionCount()
      {
      // Returns 0 while the list is null or if reading it throws.
      try
        {
        lock (serverConnectionsLockHandle)
          {
          if (serverConnections != null)
            {
            return serverConnections.Count;
            }
          }
        }

      catch (Exception exception)
        {
        DynoServer.logger.TYPE_Error("getServerConnectionCount() failed.," + exception.ToString().Replace(',', '-'));
        }

      return 0;
      }



    //Procedure: --------------------------------------------------------------------------------------------------
    //    (1) getRegistrationCount
    // Parameters:
    //    n/a
    // Returns:
    //    Returns total count of registrations.
    public static int getRegistrationCount()
      {
      // The locked counterpart of getNumberOfRegistrations; it returns 0 while the list is null or
      // on error.
      try
        {
        lock (registrationConnectionsLockHandle)
          {
          if (registrationConnections != null)
            {
            return registrationConnections.Count;
            }
          }
        }

      catch (Exception exception)
        {
        DynoServer.logger.TYPE_Error("getRegistrationCount() failed.," + exception.ToString().Replace(',', '-'));
        }

      return 0;
      }



    //================================================================================================================
    //================================================================================================================
    // Private members
    //================================================================================================================
    //================================================================================================================

    private static ArrayList discoveryPorts;

    /// <summary>
    /// Guards every locked read and replacement of registrationConnections in this class.
    /// </summary>
    private static volatile Object registrationConnectionsLockHandle = new Object();
    private static volatile ArrayList registrationConnections;

    /// <summary>
    /// The lock and the list are public, so code outside this class can hold the same lock while it
    /// walks serverConnections.
    /// </summary>
    public static volatile Object serverConnectionsLockHandle = new Object();
    public static volatile ArrayList serverConnections;

    /// <summary>
    /// Attach and detach change these only while holding serverConnectionsLockHandle.
    /// </summary>
    public static volatile int serverConnections_ConsumerCount = 0;
    public static volatile int serverConnections_ProducerCount = 0;

    /// <summary>
    /// Binds DynoServerCore.coreThread to the ThreadControl driven by start() and stop().
    /// </summary>
    private static ThreadControl thread_DynoServerCore = new ThreadControl("DynoServerCore", coreThread);
    }
  }
