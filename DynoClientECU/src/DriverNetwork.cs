/*
 * Connects this ECU client to a dyno server over the network. A UDP broadcast finds the server's
 * address and TCP port, a TCP connection then carries a registration message, and after that the
 * stream's bytes are parsed into CAN packets. A driver thread runs the connect, reconnect and
 * receive loop, while read and write failures drop status to NotConnected so that its next pass
 * reopens the connection. NetworkData holds the client's identity bytes and the discovered server
 * endpoint and socket, which discovery, registration, reads and writes all share. Parsed packets
 * wait in RxCANBuffer under a lock until read() dequeues them, and a second thread hands an
 * all-0xFF packet to the shared network connection every 500 ms.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using STATUS_TYPES = DynoClientECU.ConnectionBase.STATUS_TYPES;
using System.Text;
using System.Threading;


namespace DynoClientECU
{
    /// <summary>
    /// Bundles the receiving UdpClient with its local endpoint, so UDP_ReceiverCallback can get
    /// both back from IAsyncResult.AsyncState and call EndReceive.
    /// </summary>
    class UdpState
    {
        public UdpClient   udpClient;
        public IPEndPoint  endPoint;

        public UdpState(UdpClient udpClient, IPEndPoint endPoint)
        {
            this.udpClient = udpClient;
            this.endPoint  = endPoint;
        }
    }

    /// <summary>
    /// Holds the identity this client sends: identifier text, generation, eight serial bytes and
    /// dyno type. It also holds what discovery and registration learn about the server, plus the
    /// TCP socket that later reads and writes use.
    /// </summary>
    class NetworkData
    {
        /// <summary>
        /// Every serial is stored as exactly this many bytes. The 11-byte producer ID in the
        /// registration packet holds 1 generation byte, these 8 and 2 type bytes, so changing this
        /// value breaks that layout.
        /// </summary>
        const int       SERIAL_NUMBER_MAX   = 8;

        const ushort    DYNO_TYPE_ECU_CLIENT = 9;

        public string   clientIndentifier;
        public byte     clientDynoGeneration;
        public byte[]   clientSerialNumber;
        public ushort   clientDynoType;


        public string       serverIndentifier;
        public IPAddress    serverAddress;
        public int          serverPort;
        public Socket       TCPsocket;

        public NetworkData(string serialNumber)
        {
            // Discovery copies the first 31 UTF-8 bytes of this text into its identifier field, so
            // the text must stay at least 31 characters long.
            clientIndentifier    = "ECU Interface                  ";
            clientDynoGeneration = 2;
            clientSerialNumber   = new byte[SERIAL_NUMBER_MAX];

            // An empty argument builds the serial from the first host address. For an address
            // a.b.c.d, the first IndexOf finds the '.' after a and the second finds the one after
            // b, so the result is ">c.d", later padded to eight characters.
            if (serialNumber == "")
            {
                int index = Dns.GetHostEntry(Dns.GetHostName()).AddressList[0].ToString().IndexOf(".", 1);
                        index = Dns.GetHostEntry(Dns.GetHostName()).AddressList[0].ToString().IndexOf(".", index + 1);
                serialNumber = ">" + Dns.GetHostEntry(Dns.GetHostName()).AddressList[0].ToString().Substring(index + 1);
            }
            else
            {
                // Any non-empty argument takes this branch. Its text is not used, and the serial
                // becomes "USB" plus the last IPv4 octet.
                string hostname  = Dns.GetHostName();
                IPHostEntry host = Dns.GetHostEntry(hostname);

                // The first IPv4 address gives the last digit: an IPv6 address has no '.'
                string localIP = (Array.Find(host.AddressList, address => address.AddressFamily == AddressFamily.InterNetwork) ?? IPAddress.Loopback).ToString();

                int lastIndex    = localIP.LastIndexOf(".");
                string lastDigit = localIP.Substring(lastIndex);
                // For a last octet of 7, the suffix is ".7", so this gives "USB.7" and the next
                // line turns it into "USB 7". The "USB" prefix is what registrationOk checks for
                // before it registers.
                serialNumber = "USB" + lastDigit;
                serialNumber = serialNumber.Replace('.', ' ');
            }
            // Padding with eight spaces guarantees at least eight characters for the copy below,
            // which keeps only the first eight. "USB 7" becomes "USB 7   ", while a longer result
            // is cut off.
            serialNumber += "        ";

            char[] sn = serialNumber.ToCharArray();
            for (int i = 0; i < SERIAL_NUMBER_MAX; i++)
            {
                // Each char is narrowed to its low byte, so only characters up to U+00FF come
                // through unchanged.
                clientSerialNumber[i] = (byte)sn[i];
            }

            clientDynoType         = DYNO_TYPE_ECU_CLIENT;

            serverIndentifier      = "";
            serverAddress          = null;
            serverPort             = 0;
            TCPsocket              = null;    //This is the socket for the TCP connection
        }

        /// <summary>
        /// Accepts 1 to 8 characters and pads them with spaces to the full 8. Empty or longer input
        /// leaves the current serial untouched and returns false, and a null argument throws on
        /// Length.
        /// </summary>
        public bool setClientSerialNumber(string newSerialNo)
        {
            int length = newSerialNo.Length;   
            if (length > SERIAL_NUMBER_MAX || length <= 0)
            {
                return false;
            }
        
            char[] sn = newSerialNo.PadRight(SERIAL_NUMBER_MAX).ToCharArray();
            for (int i = 0; i < SERIAL_NUMBER_MAX; i++)
            {
                clientSerialNumber[i] = (byte)sn[i];
            }
            return true;
        }
    }


    /// <summary>
    /// Driver that reaches the dyno server through UDP discovery and a TCP stream. driverThreadFunc
    /// drives the connection lifecycle, and each open() first closes the old socket and then builds
    /// a new one.
    /// </summary>
    class DriverNetwork : DriverBase
    {
        public const string ECU_CONNECTION_PREFIX = "USB";

        /// <summary>
        /// Discovery request layout, 52 bytes: sync text at 0-13, big-endian command at 14-17,
        /// big-endian version at 18-19, and identifier at 20-51 with its last byte kept zero.
        /// </summary>
        const int       UDP_SERVER_DISCOVERY_POSITION_SYNC_STRING = 0;
        const int       UDP_SERVER_DISCOVERY_POSITION_COMMAND     = 14;
        const int       UDP_SERVER_DISCOVERY_POSITION_VERSION     = 18;
        const int       UDP_SERVER_DISCOVERY_POSITION_IDENTIFIER  = 20;
        const int       UDP_SERVER_DISCOVERY_SIZE_PACKET          = 52;

        const int       UDP_SERVER_DISCOVERY_SIZE_SYNC_STRING     = 14;
        const int       UDP_SERVER_DISCOVERY_SIZE_COMMAND         =  4;
        const int       UDP_SERVER_DISCOVERY_SIZE_VERSION         =  2;
        const int       UDP_SERVER_DISCOVERY_SIZE_IDENTIFIER      = 32;

        const string    UDP_SERVER_DISCOVERY_VALUE_SYNC_STRING    = "Rollbench Lab";
        const uint      UDP_SERVER_DISCOVERY_VALUE_COMMAND        = 1;
        const ushort    UDP_SERVER_DISCOVERY_VALUE_VERSION        = 0;

        /// <summary>
        /// The reply uses the same first 52 bytes and adds a big-endian TCP port at 52-53, so a
        /// valid reply is exactly 54 bytes long.
        /// </summary>
        const int       UDP_SERVER_DISCOVERY_REPLY_POSITION_SYNC_STRING = 0;
        const int       UDP_SERVER_DISCOVERY_REPLY_POSITION_COMMAND     = 14;
        const int       UDP_SERVER_DISCOVERY_REPLY_POSITION_VERSION     = 18;
        const int       UDP_SERVER_DISCOVERY_REPLY_POSITION_IDENTIFIER  = 20;
        const int       UDP_SERVER_DISCOVERY_REPLY_POSITION_CONNECTION_PORT  = 52;
        const int       UDP_SERVER_DISCOVERY_REPLY_SIZE_PACKET               = 54;
        const uint      UDP_SERVER_DISCOVERY_REPLY_VALUE_COMMAND              = 2;
        const uint      UDP_SERVER_DISCOVERY_REPLY_VALUE_VERSION              = 0;


        /// <summary>
        /// Registration layout: total length at 0-1, command at 2-5, version at 6-7, producer ID
        /// length at 8-9, then the 11-byte producer ID from byte 10. All multi-byte values are
        /// big-endian.
        /// </summary>
        const int       TCP_REG_REQUEST_POSITION_MSG_LENGTH     = 0;
        const int       TCP_REG_REQUEST_POSITION_COMMAND        = 2;
        const int       TCP_REG_REQUEST_POSITION_VERSION        = 6;
        const int       TCP_REG_REQUEST_POSITION_PRODUCER_ID_LENGTH = 8;
        const int       TCP_REG_REQUEST_POSITION_PRODUCER_ID    = 10;
        const uint      TCP_REG_REQUEST_PRODUCER_COMMAND        = 3;
        const ushort    TCP_REG_REQUEST_PRODUCER_VERSION        = 0;
        /// <summary>
        /// The header ends where the producer ID begins, so header length plus ID length gives the
        /// 21-byte packet.
        /// </summary>
        const ushort    TCP_REG_REQUEST_PRODUCER_HEADER_LENGTH  = TCP_REG_REQUEST_POSITION_PRODUCER_ID;
        const ushort    TCP_REG_REQUEST_PRODUCER_ID_LENGTH      = 11; //per the protocol it must be 11 bytes


        const int           NET_RX_BUFFER_SIZE      = 1024 * 8;

        /// <summary>
        /// Combined with the 10 ms sleep per poll in discoveryOk, this is about one second of
        /// waiting per discovery attempt.
        /// </summary>
        const int           SERVER_DISCOVERY_REPLY_TIMEOUT      =  100;     //Wait 100 polls for a reply
        const int           TCP_SEND_BUFFER_SIZE                = 8192;    //During registration send buffer size is set to 8kb
        const int           TCP_RECEIVE_TIMEOUT                 = 1000;     //1sec before timing out on receive



        string[] ports = { "52123", "59748", "63123" }; //These ports *must* be used to send the autodiscover broadcast prior to registering

        private int             discoveryIndex    = 0;    //This points into the port array


        public NetworkData      networkData;


        /// <summary>
        /// Written by the UDP callback and polled by discoveryOk on another thread, hence volatile.
        /// The callback stores the packet before it sets the flag, so a true flag means the packet
        /// is ready to check.
        /// </summary>
        private volatile bool       UDP_messageReceived;
        private volatile byte[]     UDP_RxPacket;
        private AsyncCallback       UDP_Receiver;

        /// <summary>
        /// Sends the periodic all-0xFF packet. driverThreadFunc requests both its start and its
        /// stop.
        /// </summary>
        private ThreadControl       pingThread;

        /// <summary>
        /// Only builds the threads and the client identity. No socket is opened here; the first
        /// connection attempt happens inside driverThreadFunc.
        /// </summary>
        public DriverNetwork(string serialNumber)
        {
            pingThread   = new ThreadControl("pingThread->Network",   new ThreadControl.threadDelegate(pingThreadFunc));
            driverThread = new ThreadControl("driverThread->Network", new ThreadControl.threadDelegate(driverThreadFunc));
            networkData  = new NetworkData(serialNumber);

            UDP_messageReceived = false;
            UDP_Receiver        = new AsyncCallback(UDP_ReceiverCallback);
        }

        //Called to return data about the connection
        public override string ToString()
        {
            try
            {
                // LocalEndPoint and RemoteEndPoint can throw once the socket is disposed, and the
                // catch below then falls through to "Not Connected".
                if (networkData.TCPsocket != null && networkData.TCPsocket.Connected)
                {
                    return networkData.TCPsocket.LocalEndPoint.ToString() + " <-> " + networkData.TCPsocket.RemoteEndPoint.ToString(); 
                }
            }
            catch
            {
                DynoClientECU.logger.TYPE_Status("DriverNetwork::ToString - socket closed.");
            }
            return "Not Connected";
        }

        //Called to provide data collected from the device
        public override bool read(ref CAN_Packet packet)
        {
            try
            {
                // The driver thread enqueues under the same lock, so the count check and the
                // dequeue act as one step. An empty queue returns false and leaves packet
                // unchanged.
                lock (RxCANBuffer)
                {
                    if (RxCANBuffer.Count > 0)
                    {
                        packet = RxCANBuffer.Dequeue();
                        return true;
                    }
                }
            }
            catch 
            { 
                DynoClientECU.logger.TYPE_Status("DriverNetwork::read - Queue is empty.");
            }
            return false;
        }

        //Send data to the device
        public override void write(byte[] txBuffer, int txLength)
        {
            try
            {
                // Any failure here, including a null socket before the first connection, sets
                // NotConnected, and the driver thread then reconnects on its next pass.
                networkData.TCPsocket.Send(txBuffer, txLength, SocketFlags.None);

                DynoClientECU.DEBUG_NET_Tx++;
                DynoClientECU.logger.TYPE_DataLog("Network Txed.csv", txBuffer, txLength);
            }
            catch
            {
                status = STATUS_TYPES.NotConnected;
                DynoClientECU.logger.TYPE_Status("DriverNetwork::write - Connection to DynoServer is down.");
            }
        }

        //The driver thread -
        //It polls the socket for new data.
        //When connection is closed it will declare a disconnection
        //and attempt to reconnect.
        protected override void driverThreadFunc()
        { 
            try
            {   
                driverThread.ThreadStatus = ThreadControl.THREAD_STATUS.Running;
                UInt32 rxLength;
                // Emptying the queue before receiving keeps packets from an earlier run from being
                // delivered.
                lock (RxCANBuffer)
                {
                    RxCANBuffer.Clear();
                }

                // The ping thread is requested only once this thread is running, and the end of
                // this method requests its stop, so its lifetime follows this loop.
                pingThread.ThreadStatus = ThreadControl.THREAD_STATUS.Start;

                rxLength = 0;
                byte[]      rxPacket  = new byte[NET_RX_BUFFER_SIZE];   
                CAN_Packet  canPacket = new CAN_Packet();
                
                while (driverThread.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated)
                {
                    // write() and readDirect() also change status, and NotConnected from any of
                    // them sends this branch back to open().
                    if (status == STATUS_TYPES.NotConnected)
                    {
                        DynoClientECU.logger.TYPE_Status("Attempting connection to Network ...");
                        status = open();

                        if (status == STATUS_TYPES.Connected)
                        {
                            DynoClientECU.logger.TYPE_Status("... SUCCESS -> Connected to Network.");
                        }
                        else
                        {
                            DynoClientECU.logger.TYPE_Status("... FAILED -> Network not found.");
                            // A failed open waits one more second before retrying. open itself
                            // already spends up to about a second waiting for a discovery reply.
                            Thread.Sleep(TCP_RECEIVE_TIMEOUT);
                        }
                    }
                    else
                    {
                        // Returns 0 when nothing is waiting, and the loop then sleeps 1 ms and
                        // polls again.
                        rxLength = readDirect(ref rxPacket);
                        for (int i = 0; i < rxLength; i++)
                        {
                            // Bytes are fed to the checker one at a time, with the same canPacket
                            // passed by ref on every call.
                            switch (CAN_Packet.checkForNetworkPacket(ref canPacket, rxPacket[i]))
                            {
                                case CAN_Packet.CAN_PKT_CHECKER_STATUS.CAN_PACKET_FOUND:
                                    lock (RxCANBuffer)
                                    {
                                        // The queue gets a new CAN_Packet built from canPacket,
                                        // not the working instance that later bytes are fed into.
                                        RxCANBuffer.Enqueue(new CAN_Packet(canPacket));
                                    }

                                    DynoClientECU.DEBUG_NET_Rx++;
                                    DynoClientECU.logger.TYPE_DataLog("Network Rxed.csv", canPacket.Data, 8);
                                    break;
                                
                                case CAN_Packet.CAN_PKT_CHECKER_STATUS.ERROR_DETECTED_RECONNECT_REQUIRED:
                                    // NotConnected makes the next pass call open(), which closes
                                    // this socket and runs discovery again. The rest of the
                                    // current buffer is still checked.
                                    status = STATUS_TYPES.NotConnected;
                                    break;
                            }
                        }
                        Thread.Sleep(1);
                    }
                }
            }
            catch (Exception exc)
            {
                DynoClientECU.logger.TYPE_Error("Network driverThreadFunc failed.," + exc.ToString().Replace(',', '-'));
            }
            
            // Reached after both normal termination and an exception, so the socket is closed, the
            // queue emptied and the ping thread asked to stop in every case.
            close();

            lock (RxCANBuffer)
            {
                RxCANBuffer.Clear();
            }

            pingThread.ThreadStatus  = ThreadControl.THREAD_STATUS.RequestToTerminated;
            driverThread.ThreadStatus = ThreadControl.THREAD_STATUS.Terminated;
        }

        //Called from driverThreadFunc()
        protected uint readDirect(ref byte[] rxBuffer)
        {
            uint        rxLength = 0;

            try
            {
                // Checking Available first keeps Receive from waiting when no data is queued. Each
                // call reads at most the buffer's 8192 bytes.
                if (networkData.TCPsocket.Available > 0)
                {
                    rxLength = (uint)networkData.TCPsocket.Receive(rxBuffer);
                }

            // Success sets Connected even when nothing was read, while a null or closed socket
            // throws and sets NotConnected.
            status = STATUS_TYPES.Connected;
            }
            catch
            {
                status   = STATUS_TYPES.NotConnected;
                rxLength = 0;
            }

            return rxLength; 
        }

        //Called to open a new connection to the
        //actual device.
        public override STATUS_TYPES open()
        {
            bool rtnStatus = false;
            STATUS_TYPES connectStatus = STATUS_TYPES.NotConnected;
            
            // Each attempt starts by closing the previous socket. Registration is tried only after
            // discovery has set the server address and port.
            close();

            if ((rtnStatus = discoveryOk()) == true)
            {
                if ((rtnStatus = registrationOk()) == true)
                {
                    connectStatus = STATUS_TYPES.Connected;
                }
            }

            return connectStatus;
        }

        //Called to close an existing connection
        //the actual device.
        public override STATUS_TYPES close()
        {
            // Returns NotConnected when the socket is closed or was never created, and Connected
            // only if Close throws.
            STATUS_TYPES connectStatus = STATUS_TYPES.Connected;             
            try
            {
                if (networkData.TCPsocket != null)
                {
                    networkData.TCPsocket.Close();
                }
                connectStatus = STATUS_TYPES.NotConnected;
            }

            catch (Exception exc)
            {
                DynoClientECU.logger.TYPE_Status("closeConnection failed.," + exc.ToString().Replace(',','-'));
            }
            
            return connectStatus;
        }

        /// <summary>
        /// Broadcasts one discovery request to the next port in the rotation, then listens on the
        /// same local port for about a second. On a valid reply it sets serverAddress and
        /// serverPort and returns true.
        /// </summary>
        private bool discoveryOk()
        {
            bool rtnStatus = false;

            UdpClient           udpClientTX = new UdpClient();
            UdpClient           udpClientRX = udpClientTX;

            try
            {
                // DYNO_BROADCAST_ADDRESS, when set, replaces IPAddress.Broadcast. A value that
                // IPAddress.Parse rejects throws, and the catch ends this attempt with false.
                IPEndPoint endPoint       = new IPEndPoint(IPAddress.Parse(Environment.GetEnvironmentVariable("DYNO_BROADCAST_ADDRESS") ?? IPAddress.Broadcast.ToString()), getNextDiscoveryPort());
                udpClientTX.EnableBroadcast = true;
                udpClientTX.DontFragment    = true;
                udpClientTX.Connect(endPoint);

                byte[] sendBytes = createServerDiscoveryPacket();
                udpClientTX.Send(sendBytes, sendBytes.Length);
 
                // Sending bound the client to a local port. That endpoint is kept so the receiver
                // can listen on the same port for the reply.
                endPoint = (IPEndPoint)udpClientTX.Client.LocalEndPoint;

                // The sending client is closed first so its port is free for the receiving client
                // bound next.
                udpClientTX.Close();

                int         noResponseCount = SERVER_DISCOVERY_REPLY_TIMEOUT;
                UdpState    state;

                UDP_messageReceived = false;
                // Listening on any local address accepts the reply whichever interface it arrives
                // on.
                endPoint.Address    = IPAddress.Any;
                udpClientRX         = new UdpClient(endPoint);
                state               = new UdpState(udpClientRX, endPoint);
                // Until the assignment above, udpClientRX still referred to the sending client, so
                // the cleanup at the end closes whichever client was created last.
                udpClientRX.BeginReceive(UDP_Receiver, state);

                //Need these sleep calls
                while (driverThread.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated && noResponseCount > 0)
                {
                    Thread.Sleep(10);

                    if (UDP_messageReceived == true)
                    {
                        // Only the first received datagram is checked. If it fails the checks,
                        // this attempt returns false and the next one uses the next port.
                        rtnStatus = discoveryReply_Ok();
                        break;
                    }

                    noResponseCount--;
                }
            }
            catch (Exception exc)
            {
                DynoClientECU.logger.TYPE_Status("USB driverThreadFunc failed.," + exc.ToString().Replace(',', '-'));
            }

            if (udpClientRX != null)
            {
                // If no reply came, closing ends the pending BeginReceive. Its callback's
                // EndReceive then throws, and the catch there only logs.
                udpClientRX.Close();
            }
            return rtnStatus;
        }

        /// <summary>
        /// Runs asynchronously when a datagram arrives. The sender's address stored here is the
        /// address registrationOk later connects to over TCP.
        /// </summary>
        private void UDP_ReceiverCallback(IAsyncResult ar)
        {
            try
            {
                UdpClient udpClient = ((UdpState)(ar.AsyncState)).udpClient;
                IPEndPoint endPoint = ((UdpState)(ar.AsyncState)).endPoint;
                    
                UDP_RxPacket = udpClient.EndReceive(ar, ref endPoint);
                networkData.serverAddress = endPoint.Address;
                // Set last, after both the packet and the server address are stored, so the poller
                // reads complete data.
                UDP_messageReceived = true;
            }
            catch
            {
                DynoClientECU.logger.TYPE_Status("Driver Network::UDP_ReceiverCallback() - socket closed.");
            }
            
        }

        /// <summary>
        /// The index advances before use, so with discoveryIndex starting at 0 the first attempt
        /// uses the second port, then the third, then wraps back to the first.
        /// </summary>
        private ushort getNextDiscoveryPort()
        {
            discoveryIndex += 1;
            if (discoveryIndex >= ports.Length)
            {
                discoveryIndex = 0;
            }
            return Convert.ToUInt16(ports[discoveryIndex]);
        }

        private byte[] createServerDiscoveryPacket()
        {
            byte[]  sendBytes = new byte[UDP_SERVER_DISCOVERY_SIZE_PACKET];
            byte[]  temp; 
            int     j;

            // The 13-byte sync text fills bytes 0-12, and byte 13 of the 14-byte field stays 0.
            temp = Encoding.UTF8.GetBytes(UDP_SERVER_DISCOVERY_VALUE_SYNC_STRING);
            for (j = 0; j < temp.Length; j++)
                sendBytes[j] = temp[j];

            // HostToNetworkOrder followed by BitConverter gives big-endian bytes on a
            // little-endian machine, so command 1 is written as 00 00 00 01.
            temp = BitConverter.GetBytes((UInt32)IPAddress.HostToNetworkOrder((Int32)UDP_SERVER_DISCOVERY_VALUE_COMMAND));
            sendBytes[UDP_SERVER_DISCOVERY_POSITION_COMMAND]     = temp[0];
            sendBytes[UDP_SERVER_DISCOVERY_POSITION_COMMAND + 1] = temp[1];
            sendBytes[UDP_SERVER_DISCOVERY_POSITION_COMMAND + 2] = temp[2];
            sendBytes[UDP_SERVER_DISCOVERY_POSITION_COMMAND + 3] = temp[3];

            temp = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16)UDP_SERVER_DISCOVERY_VALUE_VERSION));
            sendBytes[UDP_SERVER_DISCOVERY_POSITION_VERSION]     = temp[0];
            sendBytes[UDP_SERVER_DISCOVERY_POSITION_VERSION + 1] = temp[1];

            temp = Encoding.UTF8.GetBytes(networkData.clientIndentifier);
            // Copies 31 identifier bytes into positions 20-50 and leaves j at 31, so the next line
            // zeroes byte 51 as a terminator.
            for (j = 0; j < UDP_SERVER_DISCOVERY_SIZE_IDENTIFIER - 1; j++)
                sendBytes[UDP_SERVER_DISCOVERY_POSITION_IDENTIFIER + j] = temp[j];
            sendBytes[UDP_SERVER_DISCOVERY_POSITION_IDENTIFIER + j] = 0;
            return sendBytes;
        }

        private bool discoveryReply_Ok()
        {
            bool rtnStatus = false;

            // Checking the exact 54-byte length first also keeps every fixed-offset read below
            // inside the packet.
            if (UDP_RxPacket.Length != UDP_SERVER_DISCOVERY_REPLY_SIZE_PACKET)
                return rtnStatus;

            // The first 13 bytes are compared with the 13-character sync value. A failed check leaves
            // the caller returning false and the next attempt uses the next port.
            if (Encoding.ASCII.GetString(UDP_RxPacket, 0, UDP_SERVER_DISCOVERY_SIZE_SYNC_STRING - 1) != UDP_SERVER_DISCOVERY_VALUE_SYNC_STRING)
                return rtnStatus;

            // The reply's command must be 2 and its version 0, both read big-endian.
            if (IPAddress.NetworkToHostOrder(BitConverter.ToInt32(UDP_RxPacket, UDP_SERVER_DISCOVERY_REPLY_POSITION_COMMAND)) != UDP_SERVER_DISCOVERY_REPLY_VALUE_COMMAND)
                return rtnStatus;

            if (IPAddress.NetworkToHostOrder(BitConverter.ToInt16(UDP_RxPacket, UDP_SERVER_DISCOVERY_REPLY_POSITION_VERSION)) != UDP_SERVER_DISCOVERY_REPLY_VALUE_VERSION)
                return rtnStatus;

            // All 32 identifier bytes are kept, including any terminator or padding.
            networkData.serverIndentifier = Encoding.ASCII.GetString(UDP_RxPacket, UDP_SERVER_DISCOVERY_REPLY_POSITION_IDENTIFIER, UDP_SERVER_DISCOVERY_SIZE_IDENTIFIER);
            // The port is read as a signed 16-bit value and cast back. Bytes C3 50 give -15536,
            // which the ushort cast turns into 50000.
            networkData.serverPort        = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(UDP_RxPacket, UDP_SERVER_DISCOVERY_REPLY_POSITION_CONNECTION_PORT));
            rtnStatus                     = true;

            return rtnStatus;
        }

        //Register with the DynoServer so that the ECU can be found.
        private bool registrationOk()
        {
            bool rtnStatus = false;
            try
            {
                // A new socket is made on every attempt, since open() has already closed the
                // previous one.
                networkData.TCPsocket = new Socket(AddressFamily.InterNetwork,  //...use IP
                                                       SocketType.Stream,
                                                       ProtocolType.Tcp);

                IPEndPoint targetEndPoint = new IPEndPoint(networkData.serverAddress, networkData.serverPort);
                networkData.TCPsocket.Connect(targetEndPoint);
                if (networkData.TCPsocket.Connected)
                {
                    string clientID = "";
                    // The serial's eight bytes, read as characters
                    for (int i = 0; i < networkData.clientSerialNumber.Length; i++)
                    {
                        clientID = clientID + Convert.ToChar(networkData.clientSerialNumber[i]);
                    }
                    // Only a serial containing "USB", such as the one built by NetworkData's
                    // non-empty branch, leads to registration. The ">" form from an empty serial
                    // makes this return false, so open() reports NotConnected.
                    bool isUSBping = clientID.Contains(ECU_CONNECTION_PREFIX);
                    if (isUSBping)
                    {
                        networkData.TCPsocket.DontFragment = true;
                        networkData.TCPsocket.SendBufferSize = TCP_SEND_BUFFER_SIZE;
                        // Bounds any later blocking Receive on this socket to one second.
                        networkData.TCPsocket.ReceiveTimeout = TCP_RECEIVE_TIMEOUT;
                        networkData.TCPsocket.NoDelay = true; //Data for registration is small, we need it there asap.

                        byte[] sendBytes = createServerRegistrationPacket();
                        networkData.TCPsocket.Send(sendBytes, sendBytes.Length, SocketFlags.None);

                        // True here means only that the message was handed to Send; no reply from
                        // the server is read.
                        rtnStatus = true;
                    }
                }
            }
            catch 
            { 
                // On failure the partly set-up socket is closed, so the next attempt starts from a
                // new one.
                if (networkData.TCPsocket != null )
                {
                    networkData.TCPsocket.Close();
                }

                rtnStatus = false;
                DynoClientECU.logger.TYPE_Status("DriverNetwork::registrationOk - socket problem.");
            }
            return rtnStatus;
        }


        private byte[] createServerRegistrationPacket()
        {
            // 10 header bytes plus 11 producer ID bytes make 21 bytes in all.
            byte[] sendBytes = new byte[TCP_REG_REQUEST_PRODUCER_HEADER_LENGTH + TCP_REG_REQUEST_PRODUCER_ID_LENGTH];
            byte[] temp;
            int j;

            // The length field counts the whole packet, 21, written as 00 15.
            temp = BitConverter.GetBytes((UInt16)IPAddress.HostToNetworkOrder((Int16)sendBytes.Length));
            for (j = 0; j < temp.Length; j++)
                sendBytes[TCP_REG_REQUEST_POSITION_MSG_LENGTH + j] = temp[j];

            temp = BitConverter.GetBytes((UInt32)IPAddress.HostToNetworkOrder((Int32)TCP_REG_REQUEST_PRODUCER_COMMAND));
            for (j = 0; j < temp.Length; j++)
                sendBytes[TCP_REG_REQUEST_POSITION_COMMAND + j] = temp[j];

            temp = BitConverter.GetBytes((UInt16)IPAddress.HostToNetworkOrder((Int16)TCP_REG_REQUEST_PRODUCER_VERSION));
            for (j = 0; j < temp.Length; j++)
                sendBytes[TCP_REG_REQUEST_POSITION_VERSION + j] = temp[j];

            temp = BitConverter.GetBytes((UInt16)IPAddress.HostToNetworkOrder((Int16)TCP_REG_REQUEST_PRODUCER_ID_LENGTH));
            for (j = 0; j < temp.Length; j++)
                sendBytes[TCP_REG_REQUEST_POSITION_PRODUCER_ID_LENGTH + j] = temp[j];

            // Producer ID layout: generation at byte 10, the eight serial bytes at 11-18 and the
            // dyno type at 19-20, which fills the 11 bytes exactly.
            sendBytes[TCP_REG_REQUEST_POSITION_PRODUCER_ID] = networkData.clientDynoGeneration;
            for (j = 0; j < networkData.clientSerialNumber.Length; j++)
                sendBytes[TCP_REG_REQUEST_POSITION_PRODUCER_ID + 1 + j] = networkData.clientSerialNumber[j];

            // Index 10 + 11 - 2 = 19 places the type in the last two bytes, so type 9 is written
            // as 00 09.
            temp = BitConverter.GetBytes((UInt16)IPAddress.HostToNetworkOrder((Int16)networkData.clientDynoType));
            for (j = 0; j < temp.Length; j++)
                sendBytes[TCP_REG_REQUEST_POSITION_PRODUCER_ID + TCP_REG_REQUEST_PRODUCER_ID_LENGTH - 2 + j] = temp[j];

            return sendBytes;
        }

        /// <summary>
        /// The same all-0xFF packet is handed to the shared network connection, under a lock on
        /// that object, until a stop is requested.
        /// </summary>
        private void pingThreadFunc()
        {
            pingThread.ThreadStatus = ThreadControl.THREAD_STATUS.Running;
            CAN_Packet packet       = new CAN_Packet();

            for (int i = 0; i < packet.Data.Length; i++)
            {
                packet.Data[i] = 0xFF;
            }

            while (pingThread.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated)
            {
                // Because the sleep comes before each send, the first packet goes out half a
                // second after start, and a stop request can take up to 500 ms to be noticed.
                Thread.Sleep(500);
                lock (DynoClientECU.connectionNetwork)
                {
                    DynoClientECU.connectionNetwork.writeConnection(packet);
                }
            }
            pingThread.ThreadStatus = ThreadControl.THREAD_STATUS.Terminated;
        }
    }
}
