namespace DynoClientECU
{
    using System;
    using System.Threading;
    using System.Diagnostics;
    using System.Net.Sockets;
    using System.ServiceProcess;

    /// <summary>
    /// Runs the engine controller client loop on one worker thread: polls the network for
    /// type-change commands, forwards controller data for the selected type and logs a traffic
    /// report every REPORT_UPDATE_TIME seconds.
    /// </summary>
    internal static class DynoClientECU
    {
        //-------------------------------------------------------------------------
        //  Constants used by dyno_usbClient
        private const int REPORT_UPDATE_TIME        = 2;    // 2 sec
        /// <summary>
        /// Applied twice per pass: after each network packet read and once at the end of every loop
        /// pass.
        /// </summary>
        private const int LOOP_SLEEP_TIME           = 5;    // 5 msec
        /// <summary>
        /// Caps the network reads in one pass so sending controller data is never starved by a
        /// burst of host packets.
        /// </summary>
        private const int NETWORK_PACKETS_PER_LOOP  = 5;    // 5 Network packets read per loop

        /// <summary>
        /// A host packet is taken as a type change only when its ID and CMD match these values and
        /// payload bytes 0 and 1 are 0x10 and 0x00.
        /// </summary>
        private const Byte CMD_SET_CONFIG       = 0x2F;
        private const Byte ID_PC_TO_ECU         = 0x09;

        /// <summary>
        /// Any value other than the two known types leaves the driver type unchanged and stops
        /// sendECUData from sending.
        /// </summary>
        private const Byte ECU_DEVICE_TYPE_UNKNOWN      = 0x00;
        private const Byte ECU_DEVICE_TYPE_HALTECH_V1   = 0x01;
        private const Byte ECU_DEVICE_TYPE_MOTEC_V1     = 0x02;

        private const String ECU_HALTECH_STR    = "ECU Type: Haltech ECU";
        private const String ECU_MOTEC_STR      = "ECU Type: Motec ECU";
        private const String ECU_NOT_SET_STR    = "ECU Type: Not known";

        /// <summary>
        /// Written by the worker thread whenever the host changes the type; sendECUData reads it on
        /// every pass, so it must hold the value last passed to setECUSetting.
        /// </summary>
        private static Byte userSetting = ECU_DEVICE_TYPE_MOTEC_V1;

        //-------------------------------------------------------------------------
        //  Members of dyno-ClientECU
        //
        static public Logger logger = new Logger(Logger.VerboseModeStates_DeleteLogOnStartUp | Logger.VerboseModeStates_Error);

        /// <summary>
        /// The thread body is dynoClientThreadFunc; start and stop only change the status it polls.
        /// </summary>
        static ThreadControl dynoClientThread = new ThreadControl("networkThread", new ThreadControl.threadDelegate(dynoClientThreadFunc));

        static public ConnectionNetwork connectionNetwork   = new ConnectionNetwork("");
        static public ConnectionUSB connectionUSB           = new ConnectionUSB();

        /// <summary>
        /// There are unknown circumstances that can cause the network connection to go silent.
        /// Currently the network connection shuts down and restarts.
        /// </summary>
        static public bool ResetNetworkConnection = false;
        //-------------------------------------------------------------------------
        //  Debug Variables
        //
        static public int DEBUG_USBErrors       = 0;
        static public int DEBUG_NET_Tx          = 0;
        static public int DEBUG_NET_Rx          = 0;
        static public int DEBUG_USB_Rx          = 0;

        static public int DEBUG_Frames_Read     = 0;
        static public int DEBUG_Frames_Written  = 0;
        static public int DEBUG_Format_Errors   = 0;

        //-------------------------------------------------------------------------
        //  Funtions used to start and stop dyno_usbClient thread
        //
        public static void start()
        {
            // Setting the status is the whole start request; ThreadControl is expected to run the
            // delegate from it.
            dynoClientThread.ThreadStatus = ThreadControl.THREAD_STATUS.Start;
        }
        public static void stop()
        {
            // The loop checks this status once per pass, so it ends after the current pass rather
            // than at once.
            dynoClientThread.ThreadStatus = ThreadControl.THREAD_STATUS.RequestToTerminated;
        }

        //-------------------------------------------------------------------------
        //  Loop used to read and parse ECU CAN packets 
        //
        private static void dynoClientThreadFunc()
        {
            // An exception anywhere in the loop ends the thread after logging; both connections are
            // closed and the status set to Terminated on that path too.
            try
            {
                // Set before the ports open, so Running does not mean the connections opened
                // successfully.
                dynoClientThread.ThreadStatus = ThreadControl.THREAD_STATUS.Running;

                // Open the usb and networks ports
                connectionUSB.openConnection();
                // The USB port is opened first because setECUSetting below casts and uses its
                // port.
                connectionNetwork.openConnection();

                // Set the ECU
                setECUSetting(userSetting);

                // One packet object is reused for every network read; its fields are copied out
                // before they are used.
                CAN_Packet rxCAN_Packet = new CAN_Packet();
                // Also resets the traffic counters, so the first report covers only time spent in
                // the loop.
                long reportTimer = generateReport();

                // -----------------------
                //  Main loop
                // -----------------------
                while (dynoClientThread.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated)
                {
                    // -------------------------------
                    // Read packets from the network 
                    // -------------------------------
                    for (int i = 0; i < NETWORK_PACKETS_PER_LOOP; i++)
                    {
                        // read packets from the network
                        if (connectionNetwork.readConnection(ref rxCAN_Packet) == true)
                        {
                            Byte rxID       = rxCAN_Packet.ID;
                            Byte rxCMD      = rxCAN_Packet.CMD;
                            Byte rxPayload0 = rxCAN_Packet.Payload_0;
                            Byte rxPayload1 = rxCAN_Packet.Payload_1;

                            // if the packet is configuration chage - parse it                      
                            if (rxID == ID_PC_TO_ECU && rxCMD == CMD_SET_CONFIG && rxPayload0 == 0x10 && rxPayload1 == 0x00)
                            {
                                // An unknown type byte is still stored, which stops all sending
                                // until a known type is received.
                                userSetting = rxCAN_Packet.Payload_2;
                                setECUSetting(userSetting);
                            }
                            
                            // slight delay before reading the next packet
                            Thread.Sleep(LOOP_SLEEP_TIME);
                        }
                        else
                            break;
                    }

                    // ----------------------------------------------------------------------
                    //  send the ECU data from shared memory to host
                    // ----------------------------------------------------------------------
                    sendECUData();
                    
                    // ------------------
                    // Send a report
                    // ------------------
                    //  every REPORT_UPDATE_TIME, send a integrity report to the host
                    if (DateTime.Now.Ticks >= reportTimer)
                    {
                        // The next deadline is taken from when the report finished, so reports
                        // drift slightly later than exact 2 second steps.
                        reportTimer = generateReport();
                    }

                    // Set from outside this loop; it is cleared before reconnecting so a request
                    // made during the reconnect is handled on the next pass.
                    if (ResetNetworkConnection == true)
                    {
                        ResetNetworkConnection = false;

                        // Open a new network port. 
                        connectionNetwork.closeConnection();
                        // The replacement connection is built with the USB connection text, unlike
                        // the empty string used at start-up.
                        connectionNetwork = new ConnectionNetwork(connectionUSB.ToString());
                        connectionNetwork.openConnection();
                    }
                    // Keeps the loop from spinning when there is no network traffic.
                    Thread.Sleep(LOOP_SLEEP_TIME);
                }
            }
            catch (Exception ex)
            {
                // Commas are replaced because the status log is comma separated, and a stack trace
                // with commas would split into extra columns.
                logger.TYPE_Error("clientUSBThreadFunc failed.," + ex.ToString().Replace(',', '-'));
            }
            finally
            {
                // close down the network and usb connections, also after a failure
                connectionUSB.closeConnection();
                // Closed in the reverse order of opening.
                connectionNetwork.closeConnection();
                
                // indicate to thread-control class that the thread has terminated
                dynoClientThread.ThreadStatus = ThreadControl.THREAD_STATUS.Terminated;
            }
        }

        //============================================================================
        //  Set the ECU type in the USB driver and log it
        //============================================================================
        static void setECUSetting(Byte newValue)
        {
            // Reset first so an unknown type is logged as not known; the driver keeps its previous
            // type in that case.
            Current_ECU_Name = ECU_NOT_SET_STR;
            if (newValue == ECU_DEVICE_TYPE_HALTECH_V1)
            {
                Current_ECU_Name = ECU_HALTECH_STR;
                ((DriverUSB)connectionUSB.port).setEcuType(newValue);
            }
            else if (newValue == ECU_DEVICE_TYPE_MOTEC_V1)
            {
                Current_ECU_Name = ECU_MOTEC_STR;
                ((DriverUSB)connectionUSB.port).setEcuType(newValue);
            }
            logger.TYPE_Status(Current_ECU_Name);
        }
        /// <summary>
        /// Public so other code can show the type; it only changes inside setECUSetting.
        /// </summary>
        static public string Current_ECU_Name = ECU_NOT_SET_STR;

        
        //============================================================================
        //  Send the data of the current ECU type
        //============================================================================
        static void sendECUData()
        {
            // Unknown types match no case, so nothing is sent on that pass.
            switch(userSetting)
            {
                case ECU_DEVICE_TYPE_HALTECH_V1:
                    {
                        ((DriverUSB)connectionUSB.port).Handler().sendHaltechData();
                    }
                    break;

                case ECU_DEVICE_TYPE_MOTEC_V1:
                    {
                        ((DriverUSB)connectionUSB.port).Handler().sendMotecData();
                    }
                    break;
            }
        }

        //============================================================================
        //  
        //  Log a traffic report and return the time of the next report
        //
        //============================================================================
        static long lastReportTime = DateTime.Now.Ticks;

        /// <summary>
        /// Logs rates since the last report, clears the counters and returns the tick count of the
        /// next report.
        /// </summary>
        static private long generateReport()
        {
            DateTime nowTime;
            String strMsg;
            double timeDifference;

            nowTime = DateTime.Now;
            // Reuses lastReportTime to hold the time elapsed since the previous report.
            lastReportTime = nowTime.Ticks - lastReportTime;
            timeDifference = TimeSpan.FromTicks(lastReportTime).TotalSeconds;

            strMsg = "DynoClientECU Report ->" + DateTime.Now.Date.ToString() + " " + DateTime.Now.TimeOfDay.ToString() + "\n" +
                        Current_ECU_Name + "\n" +
                        // Connections
                        "Network Connection     = " + connectionNetwork.ToString() + "\n" +

                        // Traffic to the host
                        "\n" +
                        "USB Rx packets/sec     = " + (DEBUG_USB_Rx / timeDifference) + "\n" +
                        "Network Tx packets/sec = " + (DEBUG_NET_Tx / timeDifference) + "\n" +
                        "Network Rx packets/sec = " + (DEBUG_NET_Rx / timeDifference) + "\n" +
                    
                        // ECU Packet Parsing
                        "\n" +
                        "Frames read/sec        = " + (DEBUG_Frames_Read    / timeDifference) + "\n" +
                        "Frames written/sec     = " + (DEBUG_Frames_Written / timeDifference) + "\n" +

                        "Frame format errors    = " + (DEBUG_Format_Errors) + "\n" +

                
                        // USB Port / Driver
                        "USB Packets waiting    = " + connectionUSB.getPktsWaiting() + "\n" +
                        "USB Errors             = " + DEBUG_USBErrors + "\n" +
                        "\n";

            // Rate counters restart so each report covers only its own interval.
            DEBUG_NET_Tx        = 0;
            DEBUG_NET_Rx        = 0;
            DEBUG_USB_Rx        = 0;

            DEBUG_Frames_Read   = 0;
            DEBUG_Frames_Written= 0;

            // Error counters stay cumulative across reports and restart only after passing one
            // million.
            if(DEBUG_USBErrors > 1000000)   DEBUG_USBErrors = 0;
            if (DEBUG_Format_Errors > 1000000) DEBUG_Format_Errors = 0;

            ((DriverUSB)connectionUSB.port).Handler().logECUData(strMsg);

            // Read again after logging so the time spent writing the report is not counted in the
            // next interval.
            nowTime = DateTime.Now;
            lastReportTime = nowTime.Ticks;
            // With REPORT_UPDATE_TIME = 2 the next report is due 20,000,000 ticks after now.
            return (lastReportTime + new TimeSpan(0, 0, REPORT_UPDATE_TIME).Ticks);
        }
    }

    //---------------------------------------------------------------------
    // Dyno USB service that is automatically run
    //---------------------------------------------------------------------
    public class DynoService : DynoServiceProcess.ServiceBase
    {
        //---------------------------------------------------------------------
        // Constructor
        //---------------------------------------------------------------------
        public DynoService()
        {

        }

        //---------------------------------------------------------------------
        // Entry point: handle the command line or run the service
        //---------------------------------------------------------------------
        public static void Main(string[] args)
        {
            // If a command line is given and CommandLine.Process returns true, the command is
            // fully handled and the service never runs.
            if(args.Length != 0)
            {
                if(CommandLine.Process(args) == true)
                    return;
            }
            RunService(args, CommandLine.getInstallDirectory(), typeof(DynoService));
        }
		
        //---------------------------------------------------------------------
        // Check that the USB adapter is present
        //---------------------------------------------------------------------
        protected override bool Initialize(string[] Arguments)
        {
            // Start-up succeeds only when the adapter can be opened; it is closed again at once so
            // the worker can open it later.
            bool detected = false;

            USBDeviceBase dev = new USBDeviceGridConnect();
            if (dev.Open() == true)
            {
                dev.Close();
                detected = true;
            }

            return detected;
        }

        //---------------------------------------------------------------------
        // This method is called when the service gets a request to start.
        //---------------------------------------------------------------------
        protected override void Start()
        {
            // Logged before the thread starts, so it is written even if the thread fails at once.
            DynoClientECU.logger.TYPE_Status("*** Service started ***");
            DynoClientECU.start();
        }

        //---------------------------------------------------------------------
        // This method is called when the service stops.
        //---------------------------------------------------------------------
        protected override void Stop()
        {
            // Only asks the thread to stop, so the stop message may be logged before the
            // connections are closed.
            DynoClientECU.stop();
            DynoClientECU.logger.TYPE_Status("*** Service stopped ***");
        }
    }
}
