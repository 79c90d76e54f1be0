/*
 * Exchanges heartbeat pings between dyno servers over UDP broadcast so that they can settle which
 * one stays enabled. Ping builds and broadcasts a 68-byte packet carrying this server's identity,
 * connection count, runtime, ping type and a target IPv4 address. Each DynoServerPing instance
 * runs a thread listening on the same port; UDP_ReceiverCallback stores each datagram, the thread
 * checks it and latches at most one ping under a lock, and networkIsQuiet or
 * requestToDisableDynoServer consume that latch to decide the local mode. start must run before
 * those query methods, because it creates the lock they use.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DynoServer
{
    /// <summary>
    /// Holds the single latched ping and the listener state for one pinging server.
    /// </summary>
    class DynoServerPing
    {
        /// <summary>
        /// A peer whose runtime leads ours by at most this many seconds is judged by address rather
        /// than by runtime alone.
        /// </summary>
        const int   UDP_SERVER_PING_RUNTIME_WINDOW                      = 5; /* seconds */

        /* Packet Header Size & Values */
        const int   UDP_SERVER_PING_SIZE_PACKET                         = 68;
        const int   UDP_SERVER_PING_SIZE_DYNO_SYNC_STRING               = 14;
        const string UDP_SERVER_PING_VALUE_SYNC_STRING                  = "Rollbench Lab";
        /// <summary>
        /// Only packets with command 16 and version 1 are accepted.
        /// </summary>
        const int   UDP_SERVER_PING_VALUE_COMMAND                       = 16;
        const int   UDP_SERVER_PING_VALUE_VERSION                       = 1;

        /* Packet Header Fields */
        const int   UDP_SERVER_PING_POSITION_DYNO_SYNC_STRING           = 0;
        /// <summary>
        /// Layout: sync text at 0 (14 bytes), big-endian command at 14, version at 18, identifier
        /// at 20 (32 bytes), three version bytes at 52, big-endian connection count at 55,
        /// big-endian runtime at 59, ping type at 63 and four address octets at 64 to 67.
        /// </summary>
        const int   UDP_SERVER_PING_POSITION_COMMAND                    = 14;
        const int   UDP_SERVER_PING_POSITION_VERSION                    = 18;
        const int   UDP_SERVER_PING_POSITION_IDENTIFIER_STRING          = 20;
        const int   UDP_SERVER_PING_POSITION_DYNO_VERSION               = 52;
        const int   UDP_SERVER_PING_POSITION_DYNO_COUNT                 = 55;
        const int   UDP_SERVER_PING_POSITION_RUN_TIME                   = 59;
        const int   UDP_SERVER_PING_POSITION_HEARTBEAT_TYPE             = 63;
        const int   UDP_SERVER_PING_POSITION_IPADDRESS_PAYLOAD          = 64;

        /* Thread */
        ThreadControl   thread_Pinger;

        /* UDP_DynoServerPing */
        object                              UDP_DynoServerPing_Received_LOCK;
        /// <summary>
        /// Latch shared by the receiving thread and the query methods, guarded by
        /// UDP_DynoServerPing_Received_LOCK; it is set when a ping is accepted and cleared by
        /// whichever query reads it first.
        /// </summary>
        bool                                UDP_DynoServerPing_Received;
        PingType                            UDP_DynoServerPing_Type;
        /// <summary>
        /// Runtime, type and target address of the latched ping; the address holds the first octet
        /// as its most significant byte.
        /// </summary>
        uint                                UDP_DynoServerPing_RunTime;
        uint                                UDP_DynoServerPing_IPAddress;
        /// <summary>
        /// Static, so every instance shares it: the address of the last sender of an
        /// enabledDynoServer ping, or Unknown until one is seen.
        /// </summary>
        static string                       UDP_DynoServerPing_EnabledIPAddress             = "Unknown";



        /* UDP_MSG */
        IPAddress                           UDP_MSG_DynoServerAddress;
        int                                 UDP_MSG_DynoServerPort;
        /// <summary>
        /// Raised by UDP_ReceiverCallback after UDP_MSG_RxPacket and the sender fields are stored;
        /// cleared by pingThread before it tests the packet.
        /// </summary>
        volatile bool                       UDP_MSG_Received;
        volatile byte[]                     UDP_MSG_RxPacket;
        AsyncCallback                       UDP_MSG_Receiver;

        /* Wrapper Function */
        public static string getEnabledDynoServerIPAddressString()
        {
            // When this server runs on the loopback address, the reported enabled address is
            // forced to that loopback text, replacing whatever the listener last stored.
            if (DynoServer.getDynoServerIPAddressString() == "127.0.0.1")
            {
                UDP_DynoServerPing_EnabledIPAddress = "127.0.0.1";
            }
            return UDP_DynoServerPing_EnabledIPAddress;
        }

        /* DynoServerPing Service */
        public static void Ping(PingType pingType, string dynoServerAddress)
        {
            // Broadcasts one ping. Any failure, such as a malformed dynoServerAddress, is logged
            // and nothing is sent, and the socket is closed either way.
            UdpClient udpSender                 = new UdpClient();

            try
            {
                // Uses DYNO_BROADCAST_ADDRESS when set, otherwise the limited broadcast address,
                // on the shared ping port; a value that does not parse throws and ends this ping.
                IPEndPoint broadcastIPEP        = new IPEndPoint(IPAddress.Parse(Environment.GetEnvironmentVariable("DYNO_BROADCAST_ADDRESS") ?? IPAddress.Broadcast.ToString()), DynoServer.dynoServerPingPort);
                udpSender.EnableBroadcast       = true;
                udpSender.DontFragment          = true;
                udpSender.ExclusiveAddressUse   = false; // allow multiple clients

                // Zero-filled, so the byte after the 13-character sync text and the unused end of
                // the identifier field stay 0.
                byte[] udpTxDynoServerPing      = new byte[UDP_SERVER_PING_SIZE_PACKET];
                // Created only to get the server identifier text that its constructor builds.
                DiscoveryData discoveryData     = new DiscoveryData();
                byte[] udpPacketTemp1           = Encoding.UTF8.GetBytes(UDP_SERVER_PING_VALUE_SYNC_STRING);
                byte[] udpPacketTemp2           = null;
                int index                       = 0;

                while (index < udpPacketTemp1.Length) udpTxDynoServerPing[UDP_SERVER_PING_POSITION_DYNO_SYNC_STRING + index] = udpPacketTemp1[index++];

                // Command 16 in network order becomes bytes 00 00 00 10 at offsets 14 to 17.
                udpPacketTemp2                  = BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder(UDP_SERVER_PING_VALUE_COMMAND));
                udpTxDynoServerPing[UDP_SERVER_PING_POSITION_COMMAND + 0]                = udpPacketTemp2[0];
                udpTxDynoServerPing[UDP_SERVER_PING_POSITION_COMMAND + 1]                = udpPacketTemp2[1];
                udpTxDynoServerPing[UDP_SERVER_PING_POSITION_COMMAND + 2]                = udpPacketTemp2[2];
                udpTxDynoServerPing[UDP_SERVER_PING_POSITION_COMMAND + 3]                = udpPacketTemp2[3];

                udpPacketTemp2                  = BitConverter.GetBytes((UInt16)IPAddress.HostToNetworkOrder((Int16)(UDP_SERVER_PING_VALUE_VERSION)));
                udpTxDynoServerPing[UDP_SERVER_PING_POSITION_VERSION + 0]                = udpPacketTemp2[0];
                udpTxDynoServerPing[UDP_SERVER_PING_POSITION_VERSION + 1]                = udpPacketTemp2[1];

                udpPacketTemp1                  = Encoding.UTF8.GetBytes(discoveryData.serverIndentifier);
                index                           = 0;
                while (index < udpPacketTemp1.Length) udpTxDynoServerPing[UDP_SERVER_PING_POSITION_IDENTIFIER_STRING + index] = udpPacketTemp1[index++];

                // Version numbers go in as one raw byte each, separate from the identifier text.
                udpTxDynoServerPing[UDP_SERVER_PING_POSITION_DYNO_VERSION + 0]           = DynoServer.DYNO_VERSION_MAJOR;
                udpTxDynoServerPing[UDP_SERVER_PING_POSITION_DYNO_VERSION + 1]           = DynoServer.DYNO_VERSION_MINOR;
                udpTxDynoServerPing[UDP_SERVER_PING_POSITION_DYNO_VERSION + 2]           = DynoServer.DYNO_VERSION_BUILD;

                // Current server connection count, big-endian at offsets 55 to 58.
                udpPacketTemp2                  = BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder(DynoServerCore.getServerConnectionCount()));
                udpTxDynoServerPing[UDP_SERVER_PING_POSITION_DYNO_COUNT + 0]             = udpPacketTemp2[0];
                udpTxDynoServerPing[UDP_SERVER_PING_POSITION_DYNO_COUNT + 1]             = udpPacketTemp2[1];
                udpTxDynoServerPing[UDP_SERVER_PING_POSITION_DYNO_COUNT + 2]             = udpPacketTemp2[2];
                udpTxDynoServerPing[UDP_SERVER_PING_POSITION_DYNO_COUNT + 3]             = udpPacketTemp2[3];

                // Runtime is cast to int only to reuse HostToNetworkOrder; the receiver reads it
                // back as unsigned, so the bit pattern carries through unchanged.
                udpPacketTemp2                                                           = BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder((int)(DynoServer.getDynoServerRuntime())));
                udpTxDynoServerPing[UDP_SERVER_PING_POSITION_RUN_TIME + 0]               = udpPacketTemp2[0];
                udpTxDynoServerPing[UDP_SERVER_PING_POSITION_RUN_TIME + 1]               = udpPacketTemp2[1];
                udpTxDynoServerPing[UDP_SERVER_PING_POSITION_RUN_TIME + 2]               = udpPacketTemp2[2];
                udpTxDynoServerPing[UDP_SERVER_PING_POSITION_RUN_TIME + 3]               = udpPacketTemp2[3];

                // One byte that the receiver casts straight back to PingType.
                udpTxDynoServerPing[UDP_SERVER_PING_POSITION_HEARTBEAT_TYPE]             = (byte)pingType;

                // dynoServerAddress is split as dotted IPv4 text and its octets are stored in
                // written order, big-endian as a whole; fewer than four parts, or a part that is
                // not a number from 0 to 255, throws.
                string[] str_UDP_DynoServerPing_IPAddress = dynoServerAddress.Split(new char[] { '.' });
                udpTxDynoServerPing[UDP_SERVER_PING_POSITION_IPADDRESS_PAYLOAD + 0]      = byte.Parse(str_UDP_DynoServerPing_IPAddress[0]);
                udpTxDynoServerPing[UDP_SERVER_PING_POSITION_IPADDRESS_PAYLOAD + 1]      = byte.Parse(str_UDP_DynoServerPing_IPAddress[1]);
                udpTxDynoServerPing[UDP_SERVER_PING_POSITION_IPADDRESS_PAYLOAD + 2]      = byte.Parse(str_UDP_DynoServerPing_IPAddress[2]);
                udpTxDynoServerPing[UDP_SERVER_PING_POSITION_IPADDRESS_PAYLOAD + 3]      = byte.Parse(str_UDP_DynoServerPing_IPAddress[3]);

                udpSender.Send(udpTxDynoServerPing, udpTxDynoServerPing.Length, broadcastIPEP);
            }
            catch (Exception ex)
            {
                DynoServer.logger.TYPE_Error(
                    "doDynoPing() failed.," +
                    ex.ToString().Replace(',', '-')
                    );
            }

            if (udpSender != null) { udpSender.Close(); }
        }

        public DynoServerPing()
        {
            this.thread_Pinger = new ThreadControl("Pinger", new ThreadControl.threadDelegate(this.pingThread));
        }

        /// <summary>
        /// Resets the latch and creates its lock before starting the thread; networkIsQuiet and
        /// requestToDisableDynoServer lock on that object, so they need start to have run first.
        /// </summary>
        public void start()
        {

            this.UDP_DynoServerPing_Received_LOCK   = new object();
            this.UDP_DynoServerPing_Received        = false;
            this.UDP_DynoServerPing_Type            = PingType.RESERVED;
            this.UDP_DynoServerPing_RunTime         = 0;
            this.UDP_DynoServerPing_IPAddress       = 0;

            this.thread_Pinger.ThreadStatus         = ThreadControl.THREAD_STATUS.Start;
        }

        public void stop()
        {
            this.thread_Pinger.ThreadStatus = ThreadControl.THREAD_STATUS.RequestToTerminated;
        }

        /// <summary>
        /// Consumes the latched ping, if any, and returns false only when it was an
        /// enabledDynoServer ping; a latched torpedo ping is consumed too and still reported as
        /// quiet.
        /// </summary>
        public bool networkIsQuiet()
        {
            bool networkIsQuiet = true;

            lock (this.UDP_DynoServerPing_Received_LOCK)
            {
                if (this.UDP_DynoServerPing_Received)
                {
                    this.UDP_DynoServerPing_Received = false;

                    if(UDP_DynoServerPing_Type == PingType.enabledDynoServer)
                    {
                        networkIsQuiet  = false;
                    }
                }
            }

            return networkIsQuiet;
        }

        /// <summary>
        /// Consumes the latched ping and decides whether this server leaves the enabled state. A
        /// torpedo ping aimed at our own address yields Torpedoed. An enabled ping from a peer with
        /// a longer runtime yields Disabled when it leads by more than the window, or by at most
        /// the window with a numerically lower address. A peer with equal or shorter runtime, or no
        /// latched ping, leaves Enabled.
        /// </summary>
        public DynoServer.DynoServerModeStates requestToDisableDynoServer()
        {
            DynoServer.DynoServerModeStates requestToDisableDynoServer    = DynoServer.DynoServerModeStates.DynoServer_Enabled;
            uint localRuntime;
            uint localIPAddress;

            lock (this.UDP_DynoServerPing_Received_LOCK)
            {
                if (this.UDP_DynoServerPing_Received)
                {
                    this.UDP_DynoServerPing_Received    = false;

                    localIPAddress                      = DynoServer.getDynoServerIPAddress();
                    localRuntime                        = DynoServer.getDynoServerRuntime();

                    switch ( this.UDP_DynoServerPing_Type)
                    {
                        case PingType.torpedoDynoServer:
                            
                            if ((this.UDP_DynoServerPing_IPAddress == localIPAddress))
                            {
                                requestToDisableDynoServer = DynoServer.DynoServerModeStates.DynoServer_Torpedoed;
                            }

                            break;

                        case PingType.enabledDynoServer:

                            // With local runtime 100: a peer at 103 is inside the 5-second window
                            // and wins only with a lower address, a peer at 110 wins outright, and
                            // a peer at 100 or less is ignored.
                            if (this.UDP_DynoServerPing_RunTime > localRuntime)
                            {
                                // The outer check makes the remote runtime larger, so this
                                // unsigned difference cannot wrap.
                                if (this.UDP_DynoServerPing_RunTime - localRuntime <= UDP_SERVER_PING_RUNTIME_WINDOW)
                                {
                                    if (this.UDP_DynoServerPing_IPAddress < localIPAddress)
                                    {
                                        requestToDisableDynoServer = DynoServer.DynoServerModeStates.DynoServer_Disabled;
                                    }
                                }
                                else
                                {
                                    requestToDisableDynoServer = DynoServer.DynoServerModeStates.DynoServer_Disabled;
                                }
                            }

                            break;
                    }
                }
            }
            return requestToDisableDynoServer;
        }

        /// <summary>
        /// The outer loop rebuilds and rebinds the listener whenever the inner loop throws,
        /// retrying after 1 ms until a stop is requested; the finally block closes the socket on
        /// every exit.
        /// </summary>
        private void pingThread()
        {
            this.thread_Pinger.ThreadStatus     = ThreadControl.THREAD_STATUS.Running;
            while (this.thread_Pinger.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated)
            {
                /* Listening for Dyno Messages */
                UdpClient udpListener           = null;
                try
                {
                    // Receive state is reset for each new socket, so a packet flagged on an
                    // earlier socket is not processed.
                    UDP_MSG_DynoServerAddress   = null;
                    UDP_MSG_DynoServerPort      = 0;
                    UDP_MSG_Received            = false;
                    UDP_MSG_RxPacket            = null;
                    UDP_MSG_Receiver            = new AsyncCallback(this.UDP_ReceiverCallback);
                    IPEndPoint localIPEndPoint  = new IPEndPoint(IPAddress.Any, DynoServer.dynoServerPingPort);
                    // Created unbound so that ExclusiveAddressUse can be cleared before Bind,
                    // letting other sockets on this host share the ping port.
                    udpListener                 = new UdpClient();
                    udpListener.ExclusiveAddressUse = false;   // allow multiple client
                    udpListener.EnableBroadcast     = true;
                    udpListener.DontFragment        = true;

                    /* Listen for ping messages on the ping port */
                    udpListener.Client.Bind(localIPEndPoint);

                    UdpState udpState               = new UdpState(udpListener, localIPEndPoint);
                    udpListener.BeginReceive(UDP_MSG_Receiver, udpState);

                    /* The main loop */
                    while (this.thread_Pinger.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated)
                    {
                        // Each datagram is tested before the next receive is issued, so only one
                        // receive is pending; polling every 1 ms bounds the delay.
                        if (UDP_MSG_Received == true)
                        {
                            UDP_MSG_Received   = false;
                            UDP_TestForADynoServerPingPacket(UDP_MSG_RxPacket);
                            udpListener.BeginReceive(UDP_MSG_Receiver, udpState);
                        }
                        Thread.Sleep(1);
                    }
                }
                catch (Exception ex) { ex.ToString(); }                        
                finally
                {
                    /* Release the ping port whether the loop was stopped or failed */
                    if (udpListener != null) { udpListener.Close(); }
                }
                
                // Pause before rebinding after a failure.
                Thread.Sleep(1);
            }
            this.thread_Pinger.ThreadStatus             = ThreadControl.THREAD_STATUS.Terminated;
        }

        /// <summary>
        /// Runs when a datagram arrives: stores its bytes and sender, then sets UDP_MSG_Received
        /// last. Exceptions, such as those after the socket is closed, are swallowed and leave the
        /// flag unset.
        /// </summary>
        public void UDP_ReceiverCallback(IAsyncResult ar)
        {
            UdpClient udpClient;

            try
            {
                udpClient               = ((UdpState)(ar.AsyncState)).udpClient;
                IPEndPoint endPoint     = ((UdpState)(ar.AsyncState)).endPoint;

                this.UDP_MSG_RxPacket           = udpClient.EndReceive(ar, ref endPoint);
                this.UDP_MSG_DynoServerAddress  = endPoint.Address;
                this.UDP_MSG_DynoServerPort     = endPoint.Port;
                this.UDP_MSG_Received           = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks a received ping and, under the lock, decides whether it replaces the latched one.
        /// Packets must be 68 bytes with the 13 sync characters, command 16 and version 1; any
        /// other packet is ignored.
        /// </summary>
        private void UDP_TestForADynoServerPingPacket(byte[] RxMessage)
        {
            if
            (
                (RxMessage.Length == UDP_SERVER_PING_SIZE_PACKET) &&
                (Encoding.ASCII.GetString(RxMessage, UDP_SERVER_PING_POSITION_DYNO_SYNC_STRING, 13) == UDP_SERVER_PING_VALUE_SYNC_STRING) &&
                ((int)(IPAddress.NetworkToHostOrder(BitConverter.ToInt32(RxMessage, UDP_SERVER_PING_POSITION_COMMAND))) == UDP_SERVER_PING_VALUE_COMMAND) &&
                ((UInt16)(IPAddress.NetworkToHostOrder(BitConverter.ToInt16(RxMessage, UDP_SERVER_PING_POSITION_VERSION))) == UDP_SERVER_PING_VALUE_VERSION)
            )
            {
                uint    RxMsgRunTime            = (UInt32)(IPAddress.NetworkToHostOrder(BitConverter.ToInt32(RxMessage, UDP_SERVER_PING_POSITION_RUN_TIME)));
                PingType RxMsgHeartbeatType     = (PingType)(RxMessage[UDP_SERVER_PING_POSITION_HEARTBEAT_TYPE]);
                // The four target octets read as one big-endian value with the first octet most
                // significant, the order in which requestToDisableDynoServer compares addresses.
                uint    RxMsgIPAddress          = (UInt32)(IPAddress.NetworkToHostOrder(BitConverter.ToInt32(RxMessage, UDP_SERVER_PING_POSITION_IPADDRESS_PAYLOAD)));
                bool    valid;
                uint    localRuntime;
                uint    delta_local;
                uint    delta_remote;

                lock (this.UDP_DynoServerPing_Received_LOCK)
                {
                    valid                   = false;

                    switch (RxMsgHeartbeatType)
                    {
                        case PingType.torpedoDynoServer:

                            /* Only accept torpedo pings from other devices that are operating on this device
                             * ignore torpedo pings for other devices as they will not work
                             */
                            if ((RxMsgIPAddress == DynoServer.getDynoServerIPAddress()))
                            {
                                valid                       = true;
                            }

                            break;

                        case PingType.enabledDynoServer:

                            // Recorded for every enabledDynoServer ping, including one heard from
                            // this server itself, before the self check below.
                            UDP_DynoServerPing_EnabledIPAddress = this.UDP_MSG_DynoServerAddress.ToString();
                            if (!this.UDP_MSG_DynoServerAddress.Equals(DynoServer.getDynoServerIPAddressObject()))
                            {
                                /* Only accept enabledDynoServer pings from other devices that are NOT operating on this device
                                * ignore enableDynoServer pings for this device as we are working...
                                */
                                if (this.UDP_DynoServerPing_Received)
                                {
                                    localRuntime    = DynoServer.getDynoServerRuntime();
                                    delta_local     = 0;
                                    delta_remote    = 0;

                                    // Leads are computed only when positive, so the unsigned
                                    // subtraction never wraps; a peer behind us counts as lead 0.
                                    if (RxMsgRunTime > localRuntime)
                                    {
                                        delta_remote    = RxMsgRunTime - localRuntime;
                                    }

                                    if (this.UDP_DynoServerPing_RunTime > localRuntime)
                                    {
                                        delta_local = this.UDP_DynoServerPing_RunTime - localRuntime;
                                    }                                    
                                    if (delta_remote > delta_local)
                                    {
                                        valid = true;
                                    }
                                }
                                else
                                {
                                    valid = true;
                                }

                            }

                            break;

                    }

                    // Other ping types and rejected pings leave valid false and do not touch the
                    // latch.
                    if (valid)
                    {
                        this.UDP_DynoServerPing_RunTime     = RxMsgRunTime;
                        this.UDP_DynoServerPing_Type        = RxMsgHeartbeatType;
                        this.UDP_DynoServerPing_IPAddress   = RxMsgIPAddress;
                        this.UDP_DynoServerPing_Received    = true;
                    }  
                }
            }
        }
    }

    /// <summary>
    /// Bundles the socket and endpoint passed as AsyncState to BeginReceive so that the callback
    /// can finish the receive.
    /// </summary>
    class UdpState
    {
        public UdpClient udpClient;
        /// <summary>
        /// The bind endpoint; callbacks copy it into a local for EndReceive, so reassigning that
        /// local leaves this field unchanged.
        /// </summary>
        public IPEndPoint endPoint;

        public UdpState(UdpClient udpClient, IPEndPoint endPoint)
        {
            this.udpClient  = udpClient;
            this.endPoint   = endPoint;
        }
    }
}
