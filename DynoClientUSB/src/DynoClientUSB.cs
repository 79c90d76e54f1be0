/*
 * Bridges CAN packets between a network connection and a USB connection on one background thread.
 * start() sets the thread's status to Start, and clientUSBThreadFunc then opens both connections
 * and loops: it moves up to a block of packets network-to-USB, then up to a block USB-to-network,
 * and resizes each block by how many packets it actually moved. The public DEBUG counters are
 * logged as per-second rates and zeroed by generateReport roughly every REPORT_UPDATE_TIME
 * seconds. Setting ResetNetworkConnection makes the loop rebuild the network connection, and
 * stop() asks the loop to end, after which both connections are closed and the thread is marked
 * Terminated.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace DynoClientUSB
{
    static class DynoClientUSB
    {
        /// <summary>
        /// The two verbose-mode flags are combined with a bitwise OR, so both apply.
        /// </summary>
        public static Logger logger = new Logger(Logger.VerboseModeStates_DeleteLogOnStartUp | Logger.VerboseModeStates_Error);

        /// <summary>
        /// The thread control runs clientUSBThreadFunc as its body, and start() and stop() drive it
        /// only through its status.
        /// </summary>
        private static ThreadControl clientUSBThread = new ThreadControl("ClientUSBThread", new ThreadControl.threadDelegate(clientUSBThreadFunc));
        /// <summary>
        /// The first network connection is built with an empty string, while a reset rebuilds it
        /// from connectionUSB.ToString().
        /// </summary>
        public static ConnectionNetwork connectionNetwork = new ConnectionNetwork("");
        public static ConnectionUSB connectionUSB = new ConnectionUSB();
        /// <summary>
        /// Read once per loop pass, and the loop clears it before reconnecting, so repeated
        /// requests within one pass cause only one rebuild.
        /// </summary>
        public static bool ResetNetworkConnection = false;

        /// <summary>
        /// Unlike the traffic counters, this is not zeroed on every report, only once it exceeds
        /// 1000000.
        /// </summary>
        public static int DEBUG_USBErrors = 0;
        public static int DEBUG_NET_Tx = 0;
        public static int DEBUG_NET_Rx = 0;
        public static int DEBUG_USB_Tx = 0;
        public static int DEBUG_USB_Rx = 0;
        /// <summary>
        /// Seconds between reports, turned into ticks by generateReport.
        /// </summary>
        private const int REPORT_UPDATE_TIME = 2;

        /// <summary>
        /// Both block sizes start at 5 and only double or halve within the range, so they stay in
        /// 5, 10, 20 … 2560, 5120.
        /// </summary>
        private static int TRAFFIC_Network_BlockSize = TRAFFIC_BlockMIN;
        private static int TRAFFIC_USB_BlockSize = TRAFFIC_BlockMIN;
        private const int TRAFFIC_BlockMAX = (5 * 1024);
        private const int TRAFFIC_BlockMIN = 5;

        /// <summary>
        /// Empty means not yet resolved, and once it is set the value is reused for the life of the
        /// process.
        /// </summary>
        private static string dynoServerIPv4Address = "";
        /// <summary>
        /// Holds the tick at which the current report window began, and generateReport briefly
        /// stores the elapsed ticks in it.
        /// </summary>
        private static long lastReportTime = DateTime.Now.Ticks;

        public static string getDynoServerIPAddressString()
        {
            /***********************************************************
             * Gets the IPv4 address of the machine this is running on.
             ***********************************************************/
            if (dynoServerIPv4Address == null || dynoServerIPv4Address == "")
            {
                // The first interface that is up and whose name contains "Local Area Connection"
                // wins, and from it the first IPv4 unicast address is taken.
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    /***********************************
                     * Only Local LAN IPs make sense.
                     ***********************************/
                    if (n.Name.Contains("Local Area Connection") == true &&
                        n.OperationalStatus == OperationalStatus.Up)
                    {
                        foreach (UnicastIPAddressInformation ip in n.GetIPProperties().UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                dynoServerIPv4Address = ip.Address.ToString();
                                // This break leaves only the address loop, and the check after it
                                // also ends the interface loop.
                                break;
                            }
                        }
                    }

                    if (dynoServerIPv4Address != null && dynoServerIPv4Address != "") break;
                }

                /***************************************
                 * Localhost is last resort.
                 ***************************************/
                if (dynoServerIPv4Address == null || dynoServerIPv4Address == "")
                    dynoServerIPv4Address = "127.0.0.1";
            }

            return (dynoServerIPv4Address);
        }

        /**********************************************************
         * start/stop()
         * Control of Server/Client driver thread.
         **********************************************************/
        public static void start()
        {
            // Only sets the status; the thread control is left to act on it.
            clientUSBThread.ThreadStatus = ThreadControl.THREAD_STATUS.Start;
        }

        public static void stop()
        {
            // Only a request: the loop checks it once per pass, so the blocks and report of the
            // current pass finish first.
            clientUSBThread.ThreadStatus = ThreadControl.THREAD_STATUS.RequestToTerminated;
        }

        /************************************************************
         * clientUSBThreadFunc()
         * Drive communications between network and USB.
         ************************************************************/
        private static void clientUSBThreadFunc()
        {
            try
            {
                CAN_Packet pkt;
                int i;
                long reportCountDownTimer;

                // Marked Running before the connections are opened, so a failure while opening
                // still reaches the finally block that sets Terminated.
                clientUSBThread.ThreadStatus = ThreadControl.THREAD_STATUS.Running;

                connectionNetwork.openConnection();
                connectionUSB.openConnection();

                // One packet object is reused for every read; readConnection fills it by reference
                // and it is written out before the next read.
                pkt = new CAN_Packet();
                // The first call logs a report at once, measured from type initialization, and
                // returns the first deadline.
                reportCountDownTimer = generateReport();
                while (!(clientUSBThread.ThreadStatus == ThreadControl.THREAD_STATUS.RequestToTerminated))
                {
                    /***********************************************
                     * Process multiple packets at a time to prevent
                     * falling behind.
                     * First do Network->USB.
                     ***********************************************/
                    for (i = 0; i < TRAFFIC_Network_BlockSize; i++)
                    {
                        // A false read ends the block early, so i is left holding the number of
                        // packets actually moved, which calculateBlockSize uses.
                        if (connectionNetwork.readConnection(ref pkt) == true)
                        {
                            connectionUSB.writeConnection(pkt);
                        }
                        else break;
                        // Sleep(0) gives up the rest of the time slice between packets without a
                        // fixed delay.
                        Thread.Sleep(0);
                    }

                    /***********************************************
                     * Update the block size for network based upon
                     * usage.
                     ***********************************************/
                    calculateBlockSize(ref TRAFFIC_Network_BlockSize, i);

                    /***********************************************
                     * Process multiple packets at a time to prevent
                     * falling behind.
                     * Second do USB->Network.
                     ***********************************************/
                    for (i = 0; i < TRAFFIC_USB_BlockSize; i++)
                    {
                        // The same scheme as above, in the USB-to-network direction, with its own
                        // block size.
                        if (connectionUSB.readConnection(ref pkt) == true)
                        {
                            connectionNetwork.writeConnection(pkt);
                        }
                        else break;
                        Thread.Sleep(0);
                    }

                    /***********************************************
                     * Update the block sizes for usb based upon
                     * usage.
                     ***********************************************/
                    calculateBlockSize(ref TRAFFIC_USB_BlockSize, i);

                    /***********************************************
                     * Report on status and reset Reporting
                     * counters.
                     ***********************************************/
                    if (DateTime.Now.Ticks >= reportCountDownTimer)
                    {
                        reportCountDownTimer = generateReport();
                    }

                    /***********************************************
                     * Do network reset if requested.
                     ***********************************************/
                    if (ResetNetworkConnection == true)
                    {
                        ResetNetworkConnection = false;
                        connectionNetwork.closeConnection();
                        // Closed first and then replaced by a new object built from the USB
                        // connection's text, which is then opened.
                        connectionNetwork = new ConnectionNetwork(connectionUSB.ToString());
                        connectionNetwork.openConnection();
                    }

                    /***********************************************
                     * Sleep so not to overload CPU.
                     ***********************************************/
                    Thread.Sleep(1);
                }
            }
            catch (Exception ex)
            {
                // Commas in the exception text become '-', so the only comma in the logged line is
                // the one between the message and the exception.
                DynoClientUSB.logger.TYPE_Error("clientUSBThreadFunc failed." + "," + ex.ToString().Replace(',', '-'));
            }
            finally
            {
                /***********************************************
                 * Close old connections, also after a failure.
                 ***********************************************/
                connectionUSB.closeConnection();
                // Reached after a normal stop and after an exception alike, so both connections
                // are always closed.
                connectionNetwork.closeConnection();
                clientUSBThread.ThreadStatus = ThreadControl.THREAD_STATUS.Terminated;
            }
        }

        /********************************************************
         * calculateBlockSize(blockSize, numberProcessed)
         * This function will automatically update block sizes
         * intelligently.
         ********************************************************/
        private static void calculateBlockSize(ref int blockSize, int numberProcessed)
        {
            // Example with blockSize 20: moving 11 packets (more than 10) doubles it to 40, moving
            // 4 (fewer than 5) halves it to 10, and moving 5 to 10 leaves it at 20.
            if (numberProcessed > (blockSize / 2) && blockSize < TRAFFIC_BlockMAX)
            {
                blockSize *= 2;
            }
            else if (numberProcessed < (blockSize / 4) && blockSize > TRAFFIC_BlockMIN)
            {
                blockSize /= 2;
            }
        }

        /*************************************************
         * Generate Report to log system and clear
         * counters. Return new timer.
         *************************************************/
        private static long generateReport()
        {
            double TimeElapsedSinceLastReport;
            // Stores the elapsed ticks, so a 2 second window gives 20,000,000 ticks and a
            // TotalSeconds of 2.0, and 40 packets then report as 20 per second.
            lastReportTime = DateTime.Now.Ticks - lastReportTime;
            TimeElapsedSinceLastReport = new TimeSpan(lastReportTime).TotalSeconds;

            DynoClientUSB.logger.TYPE_Report(
                "DynoClientUSB Report ->" + DateTime.Now.TimeOfDay.ToString() + "\n\n" +
                "Network Connection       = " + connectionNetwork.ToString() + "\n" +
                "USB Connection           = Connected to " + connectionUSB.ToString() + "\n\n" +
                "NetworkMaxChunks         = " + TRAFFIC_Network_BlockSize.ToString() + "\n" +
                "USBMaxChunks             = " + TRAFFIC_USB_BlockSize.ToString() + "\n\n" +
                "USB Rx packets / sec     = " + (DEBUG_USB_Rx / TimeElapsedSinceLastReport).ToString() + "\n" +
                "Network Tx packets / sec = " + (DEBUG_NET_Tx / TimeElapsedSinceLastReport).ToString() + "\n" +
                "Network Rx packets / sec = " + (DEBUG_NET_Rx / TimeElapsedSinceLastReport).ToString() + "\n" +
                "USB Tx packets / sec     = " + (DEBUG_USB_Tx / TimeElapsedSinceLastReport).ToString() + "\n\n" +
                "USB Pkts waiting         = " + connectionUSB.getPktsWaiting().ToString() + "\n" +
                "USB Error                = " + DEBUG_USBErrors.ToString() + "\n\n");
            // All four traffic counters are zeroed so that the next report covers only its own
            // window.
            DEBUG_NET_Tx = DEBUG_NET_Rx = DEBUG_USB_Tx = DEBUG_USB_Rx = 0;
            if (DEBUG_USBErrors > 1000000)
            {
                DEBUG_USBErrors = 0;
            }
            lastReportTime = DateTime.Now.Ticks;
            // Returns the tick deadline of the next report, REPORT_UPDATE_TIME seconds after the
            // new window start, which the loop compares with DateTime.Now.Ticks.
            return (lastReportTime + new TimeSpan(0, 0, REPORT_UPDATE_TIME).Ticks);
        }
    }
}
