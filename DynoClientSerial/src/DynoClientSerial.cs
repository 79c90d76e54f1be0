/*
 * Runs the service's relay: one background thread, driven through ThreadControl, moves packets
 * both ways between a network connection and a serial connection. Each pass moves packets up to a
 * block size per direction, and each block size doubles or halves with how many packets were
 * actually moved, so a busy direction gets longer bursts between sleeps. Static DEBUG counters,
 * raised by the connections, become per-second rates in a report written every two seconds, after
 * which most are zeroed. Setting the serial number or dyno type flags the network link, which the
 * relay thread rebuilds on its next pass from the serial connection's name and dyno type.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO.Ports;

namespace DynoClientSerial
{
    static class DynoClientSerial
    {
        /// <summary>
        /// VerboseModeStates_All (0xFFFE) turns on the error, status, thread and debug bits, but
        /// not DeleteLogOnStartUp (0x10000) or LogData (0x20000).
        /// </summary>
        public static Logger logger = new Logger(Logger.VerboseModeStates_All);
        /// <summary>
        /// The thread function does not run until start sets Start, at which point ThreadControl
        /// creates and starts the thread.
        /// </summary>
        private static ThreadControl clientSerialThread = new ThreadControl("ClientSerialThread", clientSerialThreadFunc);

        public static ThreadControl ClientSerialThread
        {
            get { return clientSerialThread; }
        }
        /// <summary>
        /// Built with an empty name and dyno type 0; the relay thread replaces it whenever
        /// ResetNetworkConnection is set.
        /// </summary>
        public static ConnectionNetwork connectionNetwork = new ConnectionNetwork("", 0);
        public static ConnectionSerial connectionSerial = new ConnectionSerial();
        /// <summary>
        /// Set by the two setters below and cleared by the relay thread just before it rebuilds the
        /// network connection.
        /// </summary>
        public static bool ResetNetworkConnection = false;

        public static string getDynoServerIPAddressString()
        {
            // Set default Dyno Hub IP to localhost
            if (dynoServerIPv4Address == null || dynoServerIPv4Address == "")
            {
                foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (network.Name.Contains("Local Area Connection") && network.OperationalStatus == OperationalStatus.Up)
                    {
                        foreach (UnicastIPAddressInformation ip in network.GetIPProperties().UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                dynoServerIPv4Address = ip.Address.ToString();
                                // This break leaves only the address loop; the check below ends
                                // the interface loop.
                                break;
                            }
                        }
                    }
                    // IP address found.
                    if (dynoServerIPv4Address != null && dynoServerIPv4Address != "")
                        break;
                }
            }

            // Failed to find the Dyno Hub IP Address, use the loopback address as backup.
            if (dynoServerIPv4Address == null || dynoServerIPv4Address == "")
                dynoServerIPv4Address = "127.0.0.1";
            return dynoServerIPv4Address;
        }
        /// <summary>
        /// An empty string means no address has been resolved yet.
        /// </summary>
        private static string dynoServerIPv4Address = "";
        public static void start()
        {
            clientSerialThread.ThreadStatus = ThreadControl.THREAD_STATUS.Start;
        }

        /// <summary>
        /// Only requests the stop: the loop tests the status at the top of each pass, and this call
        /// returns after ThreadControl's 50 ms pause without waiting for the thread to end.
        /// </summary>
        public static void stop()
        {
            clientSerialThread.ThreadStatus = ThreadControl.THREAD_STATUS.RequestToTerminated;
        }
        /// <summary>
        /// The rate counters are zeroed by each report; DEBUG_SerialErrors and DEBUG_Serial_Resets
        /// accumulate and are zeroed only above one million.
        /// </summary>
        public static int DEBUG_SerialErrors = 0;
        public static int DEBUG_NET_Tx = 0;
        public static int DEBUG_NET_Rx = 0;
        public static int DEBUG_Serial_Tx = 0;
        public static int DEBUG_Serial_Rx = 0;
        public static int DEBUG_Serial_Bytes = 0;
        public static int DEBUG_Serial_SupaPkts = 0;
        public static int DEBUG_Serial_SupaSubs = 0;
        public static int DEBUG_Serial_Timestamp_IN = 0;
        public static int DEBUG_Serial_Timestamp_OUT = 0;
        public static int DEBUG_Serial_Resets = 0;

        /// <summary>
        /// Block sizes start at 5 and stay at 5 times a power of two, from 5 up to 5120, since
        /// calculateBlockSize only doubles or halves within those bounds.
        /// </summary>
        private static int TRAFFIC_Network_BlockSize = TRAFFIC_BlockMIN;
        private static int TRAFFIC_Serial_BlockSize = TRAFFIC_BlockMIN;

        private const int TRAFFIC_BlockMAX = 5120;
        private const int TRAFFIC_BlockMIN = 5;
        /// <summary>
        /// Two seconds between reports; the const declared below is usable here because it is a
        /// compile-time constant.
        /// </summary>
        private static TimeSpan reportUpdateTime = new TimeSpan( 0, 0, REPORT_UPDATE_TIME );
        private static TimeSpan lastReportLogTime = DateTime.Now.TimeOfDay;
        private const int REPORT_UPDATE_TIME = 2;
        
        /// <summary>
        /// The network connection is named after the serial connection, so changing the serial
        /// number or dyno type flags it for a rebuild.
        /// </summary>
        public static void setSerialConnectionSerialNumber(string serialNumber)
        {
            if (connectionSerial != null)
            {
                connectionSerial.setSerialNumber(serialNumber);
                ResetNetworkConnection = true;
            }
        }
        public static void setSerialConnectionDynoType(ushort dynoType)
        {
            if (connectionSerial != null)
            {
                connectionSerial.setDynoType(dynoType);
                ResetNetworkConnection = true;
            }
        }

        /// <summary>
        /// Tick count of the last report; generateReport briefly reuses it to hold the elapsed
        /// interval.
        /// </summary>
        private static long lastReportTime = DateTime.Now.Ticks;
        /// <summary>
        /// Relay loop: open both sides, shuttle packets each way in adaptive blocks, report every
        /// REPORT_UPDATE_TIME seconds, rebuild the network link when asked, and close both sides on
        /// a terminate request. An exception in a pass is logged and the next pass goes on; one
        /// while opening ends the thread after logging, with both sides closed.
        /// </summary>
        private static void clientSerialThreadFunc()
        {
            try
            {
                // ThreadControl ignores Running if a stop was already requested, so an early stop
                // makes the loop skip straight to closing both sides.
                clientSerialThread.ThreadStatus = ThreadControl.THREAD_STATUS.Running;
                connectionNetwork.openConnection();
                connectionSerial.openConnection();

                CAN_Packet buffer = new CAN_Packet();
                int chunk;

                // The first report measures from class initialization, zeroes the counters and
                // returns when the next report is due.
                long reportTimeStamp = generateReport();
                while (clientSerialThread.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated)
                {
                    try
                    {
                        // Move data packets from Network to Serial
                        for (chunk = 0; chunk < TRAFFIC_Network_BlockSize; chunk++)
                        {
                            // A false read means nothing is waiting, which ends the burst early,
                            // so chunk counts the packets actually moved.
                            if (connectionNetwork.readConnection(ref buffer) == true)
                                connectionSerial.writeConnection(buffer);
                            else
                                break;
                            // Sleep(0) yields the rest of the time slice to other ready threads
                            // without a fixed delay.
                            System.Threading.Thread.Sleep(0);
                        }
                        calculateBlockSize(ref TRAFFIC_Network_BlockSize, chunk);

                        // Move data packets from Serial to Network
                        for (chunk = 0; chunk < TRAFFIC_Serial_BlockSize; chunk++)
                        {
                            if (connectionSerial.readConnection(ref buffer) == true)
                                connectionNetwork.writeConnection(buffer);
                            else
                                break;
                            System.Threading.Thread.Sleep(0);
                        }
                        calculateBlockSize(ref TRAFFIC_Serial_BlockSize, chunk);
     
                        // Debug reporting
                        if( DateTime.Now.Ticks >= reportTimeStamp)
                            reportTimeStamp = generateReport();

                        // Recalculate the network connection (IP or Ethernet
                        if (ResetNetworkConnection == true)
                        {
                            // Cleared before the rebuild, so a setter call made during it triggers
                            // another rebuild on the next pass.
                            ResetNetworkConnection = false;
                            connectionNetwork.closeConnection();
                            // The new connection takes the serial connection's current name and
                            // dyno type, so a changed serial number or type reaches the network
                            // side.
                            connectionNetwork = new ConnectionNetwork(connectionSerial.ToString(), connectionSerial.getDynoType());

                            connectionNetwork.openConnection();
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed pass is logged and the relay goes on with the next one.
                        logger.TYPE_Error("clientSerialThreadFunc pass failed.," + e.ToString().Replace(',', '-'));
                    }

                    // Let's do our best to not totally hog the CPU
                    System.Threading.Thread.Sleep(1);
                }
            }
            catch (Exception e)
            {
                // Reached when opening fails or the exception is outside a pass's own try; the
                // finally still closes both sides.
                logger.TYPE_Error("clientSerialThreadFunc failed.," + e.ToString().Replace(',', '-'));
            }
            finally
            {
                // Exiting thread, also after a failure
                connectionSerial.closeConnection();
                connectionNetwork.closeConnection();
                // Terminated is set only after both sides are closed, so that status means the
                // relay has fully shut down.
                clientSerialThread.ThreadStatus = ThreadControl.THREAD_STATUS.Terminated;
            }
        }

        /// <summary>
        /// Integer halves and quarters decide the change. Example: at 40, moving 21 or more doubles
        /// it to 80, moving fewer than 10 halves it to 20, and 10 to 20 keeps it. At 5, three or
        /// more double it, and it never drops below 5.
        /// </summary>
        private static void calculateBlockSize(ref int blockSize, int numberProcessed)
        {
            if (numberProcessed > (blockSize / 2) && blockSize < TRAFFIC_BlockMAX)
                blockSize *= 2;
            else if (numberProcessed < (blockSize / 4) && blockSize > TRAFFIC_BlockMIN)
                blockSize /= 2;
        }
        
        /// <summary>
        /// Rates divide each count by the seconds since the last report in floating point: 400
        /// serial Rx packets over 2.0 s prints 200. DEBUG_Serial_SupaSubs is printed as its raw
        /// count.
        /// </summary>
        private static long generateReport()
        {
            // lastReportTime becomes the elapsed ticks here and is reset to the current time
            // below.
            lastReportTime = DateTime.Now.Ticks - lastReportTime;
            double reportTime = TimeSpan.FromTicks(lastReportTime).TotalSeconds;

            logger.TYPE_Report("DynoClientSerial Report ->" + DateTime.Now.TimeOfDay.ToString() +
                "\n\nNetwork Connection       = " + connectionNetwork.ToString() +
                "\nSerial Connection        = " + connectionSerial.ToString() +
                "\n\nNetworkMaxChunks         = " + TRAFFIC_Network_BlockSize +
                "\nSerialMaxChunks          = " + TRAFFIC_Serial_BlockSize +
                "\n\nSerial Rx packets / sec  = " + (DEBUG_Serial_Rx / reportTime) +
                "\nNetwork Tx packets / sec = " + (DEBUG_NET_Tx / reportTime) +
                "\nNetwork Rx packets / sec = " + (DEBUG_NET_Rx / reportTime) +
                "\nSerial Tx packets / sec  = " + (DEBUG_Serial_Tx / reportTime) +
                "\n\nSerial RxBytes / sec     = " + (DEBUG_Serial_Bytes / reportTime) +
                "\nSerial RxSupaPkts / sec  = " + (DEBUG_Serial_SupaPkts / reportTime) +
                "\nSerial RxSubs / SupaPkt  = " + (DEBUG_Serial_SupaSubs) +
                "\nSerial Pkts waiting      = " + connectionSerial.getPktsWaiting() +
                "\nSerial Error             = "+ DEBUG_SerialErrors +
                "\n\nSerial Timestamp -> IN   = " + DEBUG_Serial_Timestamp_IN +
                "\nSerial Timestamp -> OUT  = " + DEBUG_Serial_Timestamp_OUT +
                "\nSerial Reset             = " + DEBUG_Serial_Resets +
                "\n\n");

            // Counters are zeroed after logging, so each report covers only its own interval.
            DEBUG_NET_Tx = 0;
            DEBUG_NET_Rx = 0;
            DEBUG_Serial_Tx = 0;
            DEBUG_Serial_Rx = 0;
            DEBUG_Serial_Bytes = 0;
            DEBUG_Serial_SupaPkts = 0;
            DEBUG_Serial_SupaSubs = 0;
            DEBUG_Serial_Timestamp_IN = 0;
            DEBUG_Serial_Timestamp_OUT = 0;

            // Cumulative counters restart from zero after passing one million.
            if (DEBUG_SerialErrors > 1000000)
                DEBUG_SerialErrors = 0;
            if (DEBUG_Serial_Resets > 1000000)
                DEBUG_Serial_Resets = 0;

            lastReportTime = DateTime.Now.Ticks;    // work out next reporting time
            // Next due time, two seconds of ticks after now, which the loop compares with
            // DateTime.Now.Ticks.
            return lastReportTime + reportUpdateTime.Ticks;
        }
    }
}
