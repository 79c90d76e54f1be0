/*
 * Connects the client to a server on the local network and exchanges CAN packets with it. A driver
 * thread loops: while not connected it calls open, which broadcasts a UDP discovery request, waits
 * about a second for a reply that carries the server's TCP port, then connects over TCP and sends
 * a registration packet. Once connected, it polls the socket and feeds each received byte to the
 * CAN packet checker, queuing every complete packet for read. A ping thread, started by the driver
 * thread, writes an all-0xFF packet every 500 ms. The shared status field links these parts:
 * write, readDirect and the packet checker can set it to NotConnected, which makes the driver
 * thread's next pass reconnect.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DynoClientUSB
{
    class DriverNetwork : DriverBase
    {
        //UDP packet format for discovery (Server -> Client)
        //0   - 13	: 14	: sync string followed by 0x00
        //14  - 17	: 4	    : uint   : always 1 (signify discovery request)
        //18  - 19	: 2	    : ushort : version
        //20  - 51	: 32	: client identifier
        //52        : 1     : 00
        private const int   UDP_SERVER_DISCOVERY_POSITION_SYNC_STRING = 0;
        private const int   UDP_SERVER_DISCOVERY_POSITION_COMMAND = 14;
        private const int   UDP_SERVER_DISCOVERY_POSITION_VERSION = 18;
        private const int   UDP_SERVER_DISCOVERY_POSITION_IDENTIFIER = 20;
        private const int   UDP_SERVER_DISCOVERY_SIZE_PACKET = 52;
        private const int   UDP_SERVER_DISCOVERY_SIZE_SYNC_STRING = 14;
        private const int   UDP_SERVER_DISCOVERY_SIZE_COMMAND = 4;
        private const int   UDP_SERVER_DISCOVERY_SIZE_VERSION = 2;
        private const int   UDP_SERVER_DISCOVERY_SIZE_IDENTIFIER = 32;
        /// <summary>
        /// 13 characters; the 0x00 that ends the 14-byte sync field comes from the zero-filled
        /// packet array, not from this string.
        /// </summary>
        private const string UDP_SERVER_DISCOVERY_VALUE_SYNC_STRING = "Rollbench Lab";  //followed by 0x00
        private const uint UDP_SERVER_DISCOVERY_VALUE_COMMAND = 1;
        private const ushort UDP_SERVER_DISCOVERY_VALUE_VERSION = 0;

	    //UDP packet format for discovery (Client -> Server)
	    //0   - 13	: 14	: sync string followed by 0x00
	    //14  - 17	: 4	    : uint          : always 2 (signify discovery response)
	    //18  - 19	: 2	    : ushort        : version
	    //20  - 51	: 32	: server identifier
        //52  - 53	: 2	    : ushort        : port
        private const int   UDP_SERVER_DISCOVERY_REPLY_POSITION_SYNC_STRING = 0;
        private const int   UDP_SERVER_DISCOVERY_REPLY_POSITION_COMMAND = 14;
        private const int   UDP_SERVER_DISCOVERY_REPLY_POSITION_VERSION = 18;
        private const int   UDP_SERVER_DISCOVERY_REPLY_POSITION_IDENTIFIER = 20;
	    private const int   UDP_SERVER_DISCOVERY_REPLY_POSITION_CONNECTION_PORT = 52;
	    /// <summary>
	    /// 54 bytes: 52 for the sync, command, version and identifier fields plus the 2-byte port;
	    /// discoveryReply_Ok rejects anything shorter.
	    /// </summary>
	    private const int   UDP_SERVER_DISCOVERY_REPLY_SIZE_PACKET = 54;
        private const uint  UDP_SERVER_DISCOVERY_REPLY_VALUE_COMMAND = 2;
        private const uint  UDP_SERVER_DISCOVERY_REPLY_VALUE_VERSION = 0;

        //TCP packet format for registration request (Server -> Client)
        //0   - 1	: 2	    : ushort : message length
        //2   - 5	: 4	    : uint   : always 3 (signify registration request)
        //6   - 7	: 2	    : ushort : registration request version
        //8   - 9	: 2	    : ushort : client identifier length
        //10  - n	: 1	    : byte(s): client generation
        //11  - n	: 8	    : byte(s): client serial number
        //n+1 - n+2	: 2	    : ushort : client (dyno) type
        private const int   TCP_REG_REQUEST_POSITION_MSG_LENGTH = 0;
        private const int   TCP_REG_REQUEST_POSITION_COMMAND = 2;
        private const int   TCP_REG_REQUEST_POSITION_VERSION = 6;
        private const int   TCP_REG_REQUEST_POSITION_PRODUCER_ID_LENGTH = 8;
        private const int   TCP_REG_REQUEST_POSITION_PRODUCER_ID = 10;
        private const uint  TCP_REG_REQUEST_PRODUCER_COMMAND = 3;
        private const ushort TCP_REG_REQUEST_PRODUCER_VERSION = 0;
        private const ushort TCP_REG_REQUEST_PRODUCER_HEADER_LENGTH = 10;  //don't count the length field
        /// <summary>
        /// Counts the generation byte, the 8 serial-number bytes and the 2 type bytes: 1 + 8 + 2 =
        /// 11.
        /// </summary>
        private const ushort TCP_REG_REQUEST_PRODUCER_ID_LENGTH = 11;      //don't count the ID length field

        //  Note the following static self explanatory properties must be identical
        //  in the client and server programs
        private ushort[] allocatedDiscoveryPorts = { 52123, 59748, 63123 }; 
        /// <summary>
        /// getNextDiscoveryPort increments before reading, so the first discovery goes to the
        /// second port and successive attempts cycle 59748, 63123, 52123, 59748, and so on.
        /// </summary>
        private int discoveryIndex = 0;

        /// <summary>
        /// Number of 10 ms polls discoveryOk makes while waiting for a reply, about one second in
        /// all.
        /// </summary>
        private const int SERVER_DISCOVERY_REPLY_TIMEOUT = 100;
        private const int TCP_SEND_BUFFER_SIZE = 1024;
        /// <summary>
        /// Also the pause in driverThreadFunc between failed connection attempts.
        /// </summary>
        private const int TCP_RECEIVE_TIMEOUT = 1000;  //ms

        NetworkData networkData;        

        /// <summary>
        /// Set by the UDP receive callback on a thread-pool thread and polled by discoveryOk on the
        /// driver thread; volatile so the polling loop sees the change.
        /// </summary>
        private volatile bool UDP_messageReceived;
        private volatile byte[] UDP_RxPacket;
        /// <summary>
        /// Created once in the constructor and reused for every BeginReceive.
        /// </summary>
        private AsyncCallback UDP_Receiver;

        ThreadControl pingThread = null;

        //------------------------------------------------------------------------------------------------------
        public DriverNetwork(string serialNumber)
        {
            // Both threads are only created here; the driver thread starts the ping thread itself
            // once it is running.
            pingThread = new ThreadControl("pingThread->Network", new ThreadControl.threadDelegate(this.pingThreadFunc));
            driverThread  = new ThreadControl  ("driverThread->Network",  new ThreadControl.threadDelegate (this.driverThreadFunc));

            // Holds the client identity sent during discovery and registration, and the server
            // address, port and TCP socket those steps fill in.
            networkData = new NetworkData(serialNumber);
            UDP_messageReceived = false;
            UDP_Receiver = new AsyncCallback (UDP_ReceiverCallback);
        }

        public override string
            ToString()
        {
            try
            {
                // Any exception while reading the endpoints is swallowed and the method falls
                // through to "Not Connected".
                if (networkData.TCPsocket != null && networkData.TCPsocket.Connected == true)
                {
                    return networkData.TCPsocket.LocalEndPoint.ToString() + " <-> " + networkData.TCPsocket.RemoteEndPoint.ToString();
                }
            }
            catch
            { }
        
            return "Not Connected";
        }
        //------------------------------------------------------------------------------------------------------
        public override bool read(ref CAN_Packet packet)
        {
            try
            {
                // Does not block: returns false at once when the queue is empty; the lock pairs
                // with the driver thread's Enqueue and Clear.
                lock (RxCANBuffer)
                {
                    if (RxCANBuffer.Count > 0)
                    {
                        packet = RxCANBuffer.Dequeue();
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }

        //------------------------------------------------------------------------------------------------------
        public override void write(Byte[] txBuffer, int txLength)
        {
            try
            {
                // If no socket is open or the send fails, the catch sets NotConnected, so the
                // driver thread's next loop pass runs open() again.
                networkData.TCPsocket.Send(txBuffer, txLength, SocketFlags.None);

                ++DynoClientUSB.DEBUG_NET_Tx;
                DynoClientUSB.logger.TYPE_DataLog("Network Txed.csv", txBuffer, txLength);
            }
            catch
            {
                status = ConnectionBase.STATUS_TYPES.NotConnected;
            }
        }


        //------------------------------------------------------------------------------------------------------
        protected override void driverThreadFunc()
        {
            int i;
            UInt32 rxLength;
            Byte[] rxBuffer;
            CAN_Packet packetRx;

            try  //If the driver thread has problem (crash) the service is not aware 
            {     //so, the GUI still listening. Catch and log exception to stop the
                  //driver thread ONLY

                driverThread.ThreadStatus = ThreadControl.THREAD_STATUS.Running;

                // Each driver run starts with an empty queue, so read never returns packets from
                // an earlier run.
                lock (RxCANBuffer)
                {
                    RxCANBuffer.Clear();
                }

                // The ping thread runs alongside this one and is asked to stop after the loop
                // ends.
                pingThread.ThreadStatus = ThreadControl.THREAD_STATUS.Start;

                rxLength = 0;
                rxBuffer = new Byte[1000 * 10];   //10k max buffer

                packetRx = new CAN_Packet();    //one packet buffer

                while (driverThread.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated)
                {
                    if (status == ConnectionBase.STATUS_TYPES.NotConnected)
                    {
                        DynoClientUSB.logger.TYPE_Status("Attempting connection to Network ...");
                        status = open();

                        if (status == ConnectionBase.STATUS_TYPES.Connected)
                        {
                            DynoClientUSB.logger.TYPE_Status("... SUCCESS -> Connected to Network.");
                        }
                        else
                        {
                            DynoClientUSB.logger.TYPE_Status("... FAILED -> Network not found.");
                            Thread.Sleep(TCP_RECEIVE_TIMEOUT);
                        }
                    }
                    else
                    {
                        // readDirect returns 0 when nothing is waiting, so the for loop is skipped
                        // and the thread only sleeps.
                        rxLength = readDirect(ref rxBuffer);

                        for (i = 0; i < rxLength; i++)
                        {
                            // Every byte goes to the checker with the same packetRx passed by
                            // reference, across reads, and a packet is queued only when the
                            // checker reports it found.
                            switch (CAN_Packet.checkForNetworkPacket(ref packetRx, rxBuffer[i]))
                            {
                                case CAN_Packet.CAN_PKT_CHECKER_STATUS.CAN_PACKET_FOUND:
                                    lock (RxCANBuffer)
                                    {
                                        // A new CAN_Packet built from packetRx is queued, since
                                        // packetRx itself is reused for the following bytes.
                                        RxCANBuffer.Enqueue(new CAN_Packet(packetRx));
                                    }

                                    ++DynoClientUSB.DEBUG_NET_Rx;
                                    DynoClientUSB.logger.TYPE_DataLog("Network Rxed.csv", packetRx.Data, 8);
                                break;

                                case CAN_Packet.CAN_PKT_CHECKER_STATUS.ERROR_DETECTED_RECONNECT_REQUIRED:
                                    // The remaining bytes of this buffer are still fed to the
                                    // checker; the reconnect happens on the next loop pass.
                                    status = ConnectionBase.STATUS_TYPES.NotConnected;
                                break;
                            }
                        }
                        
                        //Help to schedule properly and stop 100% CPU in this thread
                        Thread.Sleep(1);
                    }
                }
            }
            catch (Exception e)
            {
                // Commas in the exception text become dashes so it stays in one field of the
                // comma-separated log line.
                DynoClientUSB.logger.TYPE_Error("Network driverThreadFunc failed.," + e.ToString().Replace(',', '-'));
            }

            // Reached both after a stop request and after an exception: close the socket, drop
            // queued packets, stop the ping thread, then report Terminated.
            close();

            lock (RxCANBuffer)
            {
                RxCANBuffer.Clear();
            }

            pingThread.ThreadStatus = ThreadControl.THREAD_STATUS.RequestToTerminated;
            driverThread.ThreadStatus = ThreadControl.THREAD_STATUS.Terminated;
        }

        //------------------------------------------------------------------------------------------------------
        protected override uint readDirect(ref Byte[] rxBuffer)
        {
            UInt32 rxLength = 0;

            try
            {
                // Receive is called only when bytes are already buffered, so it does not block the
                // loop; each call returns at most rxBuffer.Length bytes.
                if (networkData.TCPsocket.Available > 0)
                {
                    rxLength = (UInt32)networkData.TCPsocket.Receive(rxBuffer);
                }
                // Every pass without an exception marks the link Connected.
                status = ConnectionBase.STATUS_TYPES.Connected;
            }
            catch   //Client disconnected, but we are none the wiser ... since it was SUCCESS in opening...
            {
                status = ConnectionBase.STATUS_TYPES.NotConnected;
                rxLength = 0;
            }
        
            return rxLength;
        }

        //------------------------------------------------------------------------------------------------------
        protected override ConnectionBase.STATUS_TYPES open()
        {
            ConnectionBase.STATUS_TYPES returnStatus = ConnectionBase.STATUS_TYPES.NotConnected;
            // Any socket left from an earlier connection is closed before a new one is made.
            this.close();
            
            //Step 1: Do discovery
            if (discoveryOk() == true)
            {
                //Step 2: Do registration
                if (registrationOk() == true)
                {
                    returnStatus = ConnectionBase.STATUS_TYPES.Connected;
                }
            }
            
            return (returnStatus);
        }

        protected override ConnectionBase.STATUS_TYPES close()
        {
            // Stays Connected only if Close throws; with no socket at all it still reports
            // NotConnected.
            ConnectionBase.STATUS_TYPES returnStatus = ConnectionBase.STATUS_TYPES.Connected;
            try
            {
                if (networkData.TCPsocket != null)
                    networkData.TCPsocket.Close();
                returnStatus = ConnectionBase.STATUS_TYPES.NotConnected;
            }
            catch (Exception e)
            {
                DynoClientUSB.logger.TYPE_Error("closeConnection failed.," + e.ToString().Replace(',', '-'));
            }

            return (returnStatus);
        }
        
        private bool discoveryOk()
        {
            bool discoveryOk = false;
            UdpClient udpClientTx = new UdpClient();

            try
            {
                //Create discovery connection
                IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(Environment.GetEnvironmentVariable("DYNO_BROADCAST_ADDRESS") ?? IPAddress.Broadcast.ToString()), (int)getNextDiscoveryPort());
                udpClientTx.EnableBroadcast = true;
                udpClientTx.DontFragment = true;
                udpClientTx.Connect(endPoint);

                //Send discovery packet
                Byte[] discoveryTxPacket = createServerDiscoveryPacket();
                udpClientTx.Send(discoveryTxPacket, discoveryTxPacket.Length);

                //Determine random allocated port
                endPoint = (IPEndPoint) udpClientTx.Client.LocalEndPoint;
                udpClientTx.Close();

                int i = SERVER_DISCOVERY_REPLY_TIMEOUT;

                //Wait for discovery reply
                UDP_messageReceived = false;
                // Listening on all local interfaces at that port picks up a reply addressed to the
                // port the request came from.
                endPoint.Address = IPAddress.Any;
                udpClientTx = new UdpClient(endPoint);
                // The callback only stores the packet and raises UDP_messageReceived; the loop
                // below polls for that flag.
                udpClientTx.BeginReceive(this.UDP_Receiver, new UdpState(udpClientTx, endPoint));

                // Gives up after SERVER_DISCOVERY_REPLY_TIMEOUT polls of 10 ms, or sooner if the
                // driver thread is asked to stop.
                while (driverThread.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated &&
                       i > 0)
                {
                    Thread.Sleep(10);
                    if (UDP_messageReceived == true)
                    {
                        // Only the first packet received is checked; if it fails the checks,
                        // discovery ends with false.
                        discoveryOk = discoveryReply_Ok();
                        break;
                    }
                    --i;
                }
            }
            catch { }

            // Closing the listener also ends any receive still pending; an exception from
            // EndReceive is then caught and ignored in the callback.
            if (udpClientTx != null)
            {
                udpClientTx.Close();
            }

            return discoveryOk;
        }

        private void UDP_ReceiverCallback(IAsyncResult ar)
        {
            try
            {
                UdpClient udpClient = ((UdpState)ar.AsyncState).udpClient;
                IPEndPoint listenClientEndpoint = ((UdpState)ar.AsyncState).endPoint;
                // EndReceive fills listenClientEndpoint with the sender, whose address becomes the
                // server address used for the TCP connection.
                UDP_RxPacket = udpClient.EndReceive(ar, ref listenClientEndpoint);
                networkData.serverAddress = listenClientEndpoint.Address;
                // Set last, after the packet and address are stored, because discoveryOk treats
                // the flag as the sign that both are ready.
                UDP_messageReceived = true;
            }
            catch { }
        }

        private UInt16 getNextDiscoveryPort()
        {
            // Index 0 becomes 1 and 2 wraps to 0, so the three ports are used in turn without ever
            // going out of range.
            ++discoveryIndex;
            if (discoveryIndex >= allocatedDiscoveryPorts.Length)
                discoveryIndex = 0;

            return allocatedDiscoveryPorts[discoveryIndex];
        }

        private byte[] createServerDiscoveryPacket()
        {
            Byte[] packet = new Byte[UDP_SERVER_DISCOVERY_SIZE_PACKET];
            // The 13 sync-string bytes go at offset 0; offset 13 stays 0x00 from the new array,
            // ending the string.
            Byte[] temp = Encoding.UTF8.GetBytes(UDP_SERVER_DISCOVERY_VALUE_SYNC_STRING);
            for (int i = 0; i < temp.Length; i++)
                packet[i] = temp[i];

            // HostToNetworkOrder makes the value big-endian, so command 1 is stored as bytes 00 00
            // 00 01 at offsets 14 to 17.
            temp = BitConverter.GetBytes((UInt32)IPAddress.HostToNetworkOrder((int)UDP_SERVER_DISCOVERY_VALUE_COMMAND));
            packet[UDP_SERVER_DISCOVERY_POSITION_COMMAND + 0] = temp[0];
            packet[UDP_SERVER_DISCOVERY_POSITION_COMMAND + 1] = temp[1];
            packet[UDP_SERVER_DISCOVERY_POSITION_COMMAND + 2] = temp[2];
            packet[UDP_SERVER_DISCOVERY_POSITION_COMMAND + 3] = temp[3];

            temp = BitConverter.GetBytes((UInt16)IPAddress.HostToNetworkOrder((short)UDP_SERVER_DISCOVERY_VALUE_VERSION));
            packet[UDP_SERVER_DISCOVERY_POSITION_VERSION + 0] = temp[0];
            packet[UDP_SERVER_DISCOVERY_POSITION_VERSION + 1] = temp[1];

            // The identifier's UTF-8 bytes start at offset 20; only the first 30 are copied,
            // filling offsets 20 to 49, while 50 and 51 stay zero.
            temp = Encoding.UTF8.GetBytes(networkData.clientIndentifier);
            for (int i = 0; i < UDP_SERVER_DISCOVERY_SIZE_IDENTIFIER - 2; i++)
                packet[UDP_SERVER_DISCOVERY_POSITION_IDENTIFIER + i] = temp[i];
            packet[UDP_SERVER_DISCOVERY_SIZE_PACKET-1] = 0;

            return packet;
        }

        private bool discoveryReply_Ok()
        {
            bool ackOk = false;

            // Packets shorter than 54 bytes are rejected; longer ones are read only up to offset
            // 53.
            if (UDP_RxPacket.Length >= UDP_SERVER_DISCOVERY_REPLY_SIZE_PACKET)
            {
                //sync string + 0x00  =  14 chars
                if (Encoding.ASCII.GetString(UDP_RxPacket, UDP_SERVER_DISCOVERY_REPLY_POSITION_SYNC_STRING, UDP_SERVER_DISCOVERY_SIZE_SYNC_STRING-1) == UDP_SERVER_DISCOVERY_VALUE_SYNC_STRING)
                    if (IPAddress.NetworkToHostOrder(BitConverter.ToInt32(UDP_RxPacket, UDP_SERVER_DISCOVERY_REPLY_POSITION_COMMAND)) == UDP_SERVER_DISCOVERY_REPLY_VALUE_COMMAND)
                        if ((UInt16)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(UDP_RxPacket, UDP_SERVER_DISCOVERY_REPLY_POSITION_VERSION)) >= UDP_SERVER_DISCOVERY_REPLY_VALUE_VERSION)
                        {
                            // All 32 bytes are kept as the identifier, including any trailing
                            // zeros or padding.
                            networkData.serverIndentifier = Encoding.ASCII.GetString(UDP_RxPacket, UDP_SERVER_DISCOVERY_REPLY_POSITION_IDENTIFIER, UDP_SERVER_DISCOVERY_SIZE_IDENTIFIER);
                            // The port is big-endian at offsets 52 and 53; the UInt16 cast keeps
                            // values above 32767 positive, e.g. bytes F6 A4 give 63140.
                            networkData.serverPort = (UInt16)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(UDP_RxPacket, UDP_SERVER_DISCOVERY_REPLY_POSITION_CONNECTION_PORT));
                            ackOk = true;
                        }
                
            }

            return ackOk;
        }

        private bool registrationOk()
        {
            bool registrationOk = false;
            
            try
            {
                //Create connection to the new reception TCP port
                networkData.TCPsocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint endpoint = new IPEndPoint(networkData.serverAddress, networkData.serverPort);
                networkData.TCPsocket.Connect(endpoint);

                if (networkData.TCPsocket.Connected == true)
                {
                    networkData.TCPsocket.DontFragment = true;
                    networkData.TCPsocket.SendBufferSize = TCP_SEND_BUFFER_SIZE;
                    networkData.TCPsocket.ReceiveTimeout = TCP_RECEIVE_TIMEOUT;
                    networkData.TCPsocket.NoDelay = true;

                    //Send registration request
                    Byte[] registrationPacket = createServerRegistrationPacket();
                    networkData.TCPsocket.Send(registrationPacket, registrationPacket.Length, SocketFlags.None);

                    // Success means only that the request was sent; no answer from the server is
                    // waited for here.
                    registrationOk = true;
                }
                
            }
            catch 
            {
                // After a failure the socket is closed, so later write and readDirect calls throw
                // and leave the status NotConnected.
                if (networkData.TCPsocket != null)
                    networkData.TCPsocket.Close();
            }

            return registrationOk;
        }

        private byte[] createServerRegistrationPacket()
        {
            // With the 8-byte serial number the packet is 11 + 8 + 2 = 21 bytes, and that total,
            // length field included, goes into the first two bytes.
            Byte[] packet = new Byte[TCP_REG_REQUEST_PRODUCER_ID_LENGTH + networkData.clientSerialNumber.Length + 2];

            Byte[] temp = BitConverter.GetBytes((UInt16)IPAddress.HostToNetworkOrder((short)packet.Length));
            packet[TCP_REG_REQUEST_POSITION_MSG_LENGTH + 0] = temp[0];
            packet[TCP_REG_REQUEST_POSITION_MSG_LENGTH + 1] = temp[1];

            temp = BitConverter.GetBytes((UInt32)IPAddress.HostToNetworkOrder((int)TCP_REG_REQUEST_PRODUCER_COMMAND));
            packet[TCP_REG_REQUEST_POSITION_COMMAND + 0] = temp[0];
            packet[TCP_REG_REQUEST_POSITION_COMMAND + 1] = temp[1];
            packet[TCP_REG_REQUEST_POSITION_COMMAND + 2] = temp[2];
            packet[TCP_REG_REQUEST_POSITION_COMMAND + 3] = temp[3];

            temp = BitConverter.GetBytes((UInt16)IPAddress.HostToNetworkOrder((short)TCP_REG_REQUEST_PRODUCER_VERSION));
            packet[TCP_REG_REQUEST_POSITION_VERSION + 0] = temp[0];
            packet[TCP_REG_REQUEST_POSITION_VERSION + 1] = temp[1];

            temp = BitConverter.GetBytes((UInt16)IPAddress.HostToNetworkOrder((short)TCP_REG_REQUEST_PRODUCER_ID_LENGTH));
            packet[TCP_REG_REQUEST_POSITION_PRODUCER_ID_LENGTH + 0] = temp[0];
            packet[TCP_REG_REQUEST_POSITION_PRODUCER_ID_LENGTH + 1] = temp[1];

			// From offset 10: the generation byte, the serial bytes at 11 to 18, then the
			// big-endian dyno type at 19 and 20; the +9 offset relies on an 8-byte serial number.
			packet[TCP_REG_REQUEST_POSITION_PRODUCER_ID] = networkData.clientDynoGeneration;
			for (int i = 0; i < networkData.clientSerialNumber.Length; i++)
				packet[TCP_REG_REQUEST_POSITION_PRODUCER_ID + 1 + i] = networkData.clientSerialNumber[i];

            temp = BitConverter.GetBytes((UInt16)IPAddress.HostToNetworkOrder((short)networkData.clientDynoType));
            for (int i = 0; i < temp.Length; i++)
                packet[TCP_REG_REQUEST_POSITION_PRODUCER_ID + 9 + i] = temp[i];

            return packet;
        }

        private void pingThreadFunc()
        {
            pingThread.ThreadStatus = ThreadControl.THREAD_STATUS.Running;

            // The all-0xFF payload is built once and sent unchanged on every ping.
            CAN_Packet packetTx = new CAN_Packet();
            for (int i = 0; i < packetTx.Data.Length; i++)
            {
                packetTx.Data[i] = 0xFF;
            }

            while (pingThread.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated)
            {
                Thread.Sleep(500);
                // Sent through the shared connection object rather than this driver's write
                // method.
                DynoClientUSB.connectionNetwork.writeConnection(packetTx);
            }

            pingThread.ThreadStatus = ThreadControl.THREAD_STATUS.Terminated;
        }
    }

    class UdpState
    {
        /// <summary>
        /// Carries the listening client and its endpoint through BeginReceive to the callback,
        /// which needs both for EndReceive.
        /// </summary>
        public UdpClient udpClient;
        public IPEndPoint endPoint;

        public UdpState(UdpClient udpClient, IPEndPoint endPoint)
        {
            this.udpClient = udpClient;
            this.endPoint = endPoint;
        }
    }

    class NetworkData
    {
        public string clientIndentifier;
        public Byte clientDynoGeneration;
        public Byte[] clientSerialNumber;
        public UInt16 clientDynoType;

        public string serverIndentifier;
        public IPAddress serverAddress;
        public int serverPort;
        public Socket TCPsocket;

        //------------------------------------------------------------------------------------------------------
        public NetworkData(string serialNumber)
        {
            // 31 characters padded with spaces; createServerDiscoveryPacket copies only the first
            // 30 bytes.
            clientIndentifier = "Digital Dyno (USB)             ";
			clientDynoGeneration = 2;
			clientSerialNumber = new Byte[8];

            if (serialNumber == "")
            {
                int i1, i2;
                i1 = DynoClientUSB.getDynoServerIPAddressString().IndexOf(".", 1);
                i2 = DynoClientUSB.getDynoServerIPAddressString().IndexOf(".", i1 + 1);

                serialNumber = ">" + DynoClientUSB.getDynoServerIPAddressString().Substring(i2 + 1);
            }
            // Eight spaces of padding ensure at least 8 characters: ">1.50" becomes ">1.50   ",
            // and longer values are cut to their first 8.
            serialNumber += "        ";

            char[] temp = serialNumber.ToCharArray();
            for (int i = 0; i < 8; i++)
            {
                // Each char is cast to a single byte.
                clientSerialNumber[i] = (Byte)temp[i];
            }
            clientDynoType = 0;

            serverIndentifier = "";
            serverAddress = null;
            serverPort = 0;
            TCPsocket = null;
        }
    }
}
