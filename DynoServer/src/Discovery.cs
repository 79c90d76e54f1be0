/*
 * Answers UDP server-discovery broadcasts and hands each answered client over to registration. A
 * background thread owned by Discovery binds the discovery port. UDP_ReceiverCallback stores each
 * datagram and its sender in shared fields and raises a flag. The thread polls that flag every 50
 * ms, checks the 52-byte request, replies with a 54-byte packet naming a newly opened TCP port,
 * then starts a Registration for that client. DiscoveryData carries the client's address,
 * identifier and listener, plus the server's identity and port, from discovery into registration;
 * nothing runs until startThread is called, and stopThread ends the loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DynoServer
{
    /// <summary>
    /// Per-client record filled during discovery: the client fields describe the peer that sent the
    /// request, and the server fields describe what was sent back to it.
    /// </summary>
    class DiscoveryData
    {
        /// <summary>
        /// Kind of client; every new record starts as Unknown.
        /// </summary>
        public enum ClientTypes
        {
            Unknown     = 0,
            Consumer    = 1,
            Producer    = 2,
        }

        /// <summary>
        /// Opened for this client by discoveryReply_OK; after a successful reply it is left
        /// started, so a TCP connection can be accepted on serverPort.
        /// </summary>
        public TcpListener                          clientListener;
        public ClientTypes                          clientType;
        public IPAddress                            clientAddress;
        public int                                  clientPort;
        /// <summary>
        /// Text taken from the request's 32-byte identifier field, with any padding bytes kept in
        /// the string.
        /// </summary>
        public string                               clientIndentifier;
        public byte[]                               clientID;
        public ServerConnection                     producerConnectedController;
        public IPAddress                            serverAddress;
        /// <summary>
        /// Port of clientListener as announced in the reply; 0 until a listener has been opened.
        /// </summary>
        public ushort                               serverPort;
        public string                               serverIndentifier;

        public DiscoveryData()
        {
            this.serverAddress  = null;
            this.serverPort     = 0;
            // Built from the three version numbers; its UTF-8 bytes are written into the 32-byte
            // identifier field of both the discovery reply and the ping packet.
            this.serverIndentifier      = "Dyno Server - v" + DynoServer.DYNO_VERSION_MAJOR + "." + DynoServer.DYNO_VERSION_MINOR + "." + DynoServer.DYNO_VERSION_BUILD;

            this.clientType             = DiscoveryData.ClientTypes.Unknown;
            this.clientAddress          = null;
            this.clientPort             = 0;
            this.clientIndentifier      = null;
            this.clientID               = null;
            this.producerConnectedController    = null;
        }
        public override string ToString()
        {
            // Gives the client endpoint as address-port, the same form the discovery log lines
            // use.
            return (this.clientAddress + "-" + this.clientPort);
        }

        /// <summary>
        /// Copies every field except producerConnectedController. clientID gets its own array, so
        /// later changes to the source bytes do not reach the copy, while the listener and
        /// addresses stay shared references. A null source clientID leaves this record's clientID
        /// as it was.
        /// </summary>
        public void Copy(DiscoveryData discoveryData)
        {
            this.clientListener        = discoveryData.clientListener;
            this.clientType            = discoveryData.clientType;
            this.clientAddress         = discoveryData.clientAddress;
            this.clientPort            = discoveryData.clientPort;
            this.clientIndentifier     = discoveryData.clientIndentifier;
            this.serverAddress         = discoveryData.serverAddress;
            this.serverPort            = discoveryData.serverPort;
            this.serverIndentifier     = discoveryData.serverIndentifier;
            if (discoveryData.clientID != null)
            {
                this.clientID   = new byte[discoveryData.clientID.Length] ;
                discoveryData.clientID.CopyTo(this.clientID, 0);
            }
        }
    }
    /// <summary>
    /// Listens for discovery requests on one UDP port, with its own thread and one shared
    /// DiscoveryData per instance.
    /// </summary>
    class Discovery
    {
        /* Packet Header Fields */
        const int   UDP_SERVER_DISCOVERY_POSITION_SYNC_STRING           = 0;
        /// <summary>
        /// Request layout: 14-byte sync text at 0, big-endian 4-byte command at 14, big-endian
        /// 2-byte version at 18, 32-byte identifier at 20, 52 bytes in all.
        /// </summary>
        const int   UDP_SERVER_DISCOVERY_POSITION_COMMAND               = 14;
        const int   UDP_SERVER_DISCOVERY_POSITION_VERSION               = 18;
        const int   UDP_SERVER_DISCOVERY_POSITION_IDENTIFIER            = 20;
        const int   UDP_SERVER_DISCOVERY_SIZE_PACKET                    = 52;

        /* Packet Field Sizes */
        const int   UDP_SERVER_DISCOVERY_SIZE_SYNC_STRING               = 14;
        const int   UDP_SERVER_DISCOVERY_SIZE_COMMAND                   = 4;
        const int   UDP_SERVER_DISCOVERY_SIZE_VERSION                   = 2;
        const int   UDP_SERVER_DISCOVERY_SIZE_IDENTIFIER                = 32;

        /* Packet Header Values */
        public const string UDP_SERVER_DISCOVERY_VALUE_SYNC_STRING      = "Rollbench Lab";
        /// <summary>
        /// A request is accepted only with command 1 and version 0; the sync text has 13
        /// characters, so the last byte of its 14-byte field is never checked.
        /// </summary>
        const uint  UDP_SERVER_DISCOVERY_VALUE_COMMAND                  = 1;
        const ushort UDP_SERVER_DISCOVERY_VALUE_VERSION                 = 0;

        /* Discovery Reply Header Fields */
        public const int   UDP_SERVER_DISCOVERY_REPLY_POSITION_SYNC_STRING              = 0;
        /// <summary>
        /// The reply repeats the request header and adds the allocated TCP port as a big-endian
        /// 16-bit value at offset 52, making 54 bytes.
        /// </summary>
        public const int   UDP_SERVER_DISCOVERY_REPLY_POSITION_COMMAND                  = 14;
        public const int   UDP_SERVER_DISCOVERY_REPLY_POSITION_VERSION                  = 18;
        public const int   UDP_SERVER_DISCOVERY_REPLY_POSITION_IDENTIFIER               = 20;
        const int   UDP_SERVER_DISCOVERY_REPLY_POSITION_CONNECTION_PORT                 = 52;
        const int   UDP_SERVER_DISCOVERY_REPLY_SIZE_PACKET                              = 54;

        /* Discovery Reply Header Values */
        const uint  UDP_SERVER_DISCOVERY_REPLY_VALUE_COMMAND                            = 2;
        const uint  UDP_SERVER_DISCOVERY_REPLY_VALUE_VERSION                            = 0;

        int discoveryPort;
        /// <summary>
        /// Written by the receive callback (sender address and port) and read by the core thread,
        /// which also passes this same object to Registration.
        /// </summary>
        volatile DiscoveryData  discoveryData;
        ThreadControl discoveryThread;

        /// <summary>
        /// Set by the callback once UDP_RxPacket is stored and cleared by the core thread before
        /// handling it; the next BeginReceive is issued only after handling, so one receive is
        /// outstanding at a time.
        /// </summary>
        volatile bool UDP_messageReceived;
        volatile byte[] UDP_RxPacket;
        AsyncCallback UDP_Receiver;


        public Discovery(int discoveryPort)
        {
            this.discoveryPort          = discoveryPort;
            this.discoveryData          = new DiscoveryData();
            // The thread runs coreThread once startThread has set its status to Start.
            this.discoveryThread        = new ThreadControl("DiscoveryCore-" + (discoveryPort.ToString()), new ThreadControl.threadDelegate(this.coreThread));
            this.UDP_messageReceived    = false;
            this.UDP_RxPacket           = null;
            this.UDP_Receiver           = new AsyncCallback(UDP_ReceiverCallback);
        }

        public void startThread()
        {
            this.discoveryThread.ThreadStatus   = ThreadControl.THREAD_STATUS.Start;
        }

        public void stopThread()
        {
            // coreThread sees this status on its next 50 ms poll, closes the socket and marks
            // itself Terminated.
            this.discoveryThread.ThreadStatus   = ThreadControl.THREAD_STATUS.RequestToTerminated;
        }

        private void coreThread()
        {
            discoveryThread.ThreadStatus        = ThreadControl.THREAD_STATUS.Running;

            try
            {
                IPEndPoint localEndPoint        = new IPEndPoint(IPAddress.Any, this.discoveryPort);
                // Binds every local interface on the discovery port; if the port is already taken
                // the constructor throws and the catch below logs it.
                UdpClient udpListener           = new UdpClient(localEndPoint);
                udpListener.EnableBroadcast     = true;
                udpListener.DontFragment        = true;

                UdpState udpState               = new UdpState(udpListener, localEndPoint);
                // Starts the first asynchronous receive; each later one is issued inside the loop
                // after the previous datagram has been handled.
                udpListener.BeginReceive(UDP_Receiver, udpState);

                while (this.discoveryThread.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated)
                {
                    if (this.UDP_messageReceived)
                    {
                        this.UDP_messageReceived    = false;
                        // Datagrams that fail the check are dropped but still lead to a fresh
                        // receive below.
                        if (this.UDP_IsAServerDiscoveryPacket())
                        {
                            DynoServer.logger.TYPE_Status
                            (
                                "UDP SERVER DISCOVERY," +
                                this.discoveryData.clientAddress + "-" +
                                this.discoveryPort
                            );

                            // Reads the 32 bytes at offset 20 as ASCII text.
                            this.discoveryData.clientIndentifier    = Encoding.ASCII.GetString(this.UDP_RxPacket, UDP_SERVER_DISCOVERY_POSITION_IDENTIFIER, UDP_SERVER_DISCOVERY_SIZE_IDENTIFIER);

                            // A Registration is created only when the reply was sent and its TCP
                            // listener is open.
                            if (this.discoveryReply_OK())
                            {
                                // Registration receives the shared discoveryData, which by now
                                // holds the client endpoint, identifier, listener and server port.
                                Registration registration   = new Registration(this.discoveryData);
                                DynoServerCore.registrationConnectionAttach(registration); 
                                registration.startThread();
                            }
                        }
                        udpListener.BeginReceive(UDP_Receiver, udpState);
                    }
                    // Polling interval: a request can wait up to 50 ms before it is handled.
                    Thread.Sleep(50);
                }

                if (udpListener != null)
                {
                    udpListener.Close();
                }
            }
            catch
            {
                // Any exception from binding or from the loop ends up here and is logged as a port
                // problem; the thread still finishes as Terminated.
                DynoServer.logger.TYPE_Error(
                    "Discovery coreThread failed (port used)," + this.discoveryThread.ToString()
                    );
            }
            discoveryThread.ThreadStatus = ThreadControl.THREAD_STATUS.Terminated;
        }

        /// <summary>
        /// Runs when a datagram arrives. It stores the bytes and the sender's address and port in
        /// the shared fields, then sets the flag last, so the core thread sees complete data.
        /// Exceptions, such as those after the socket is closed, are swallowed and leave the flag
        /// unset.
        /// </summary>
        public void UDP_ReceiverCallback(IAsyncResult ar)
        {
            UdpClient udpClient;

            try
            {
                udpClient                       = ((UdpState)(ar.AsyncState)).udpClient;
                IPEndPoint endPoint             = ((UdpState)(ar.AsyncState)).endPoint;

                this.UDP_RxPacket               = udpClient.EndReceive(ar, ref endPoint);
                this.discoveryData.clientAddress= endPoint.Address;
                this.discoveryData.clientPort   = endPoint.Port;
                
                this.UDP_messageReceived        = true;
            }
            catch 
            {
            }
        }


        /// <summary>
        /// Sends the discovery reply to the requesting endpoint and opens the TCP listener it
        /// advertises. Returns true with the listener left running. On any failure it logs the
        /// error, closes the sender, stops the listener and returns false.
        /// </summary>
        private bool discoveryReply_OK()
        {
            UdpClient udpSender             = new UdpClient();

            try
            {
                // The reply goes straight back to the sender's address and source port, not to a
                // broadcast address.
                IPEndPoint localIPEP        = new IPEndPoint(this.discoveryData.clientAddress, this.discoveryData.clientPort);
                udpSender.EnableBroadcast   = false;
                udpSender.DontFragment      = true;

                // Port 0 lets the operating system pick a free port; the real number is known only
                // after Start, so serverPort is read afterwards.
                this.discoveryData.clientListener               = new TcpListener(IPAddress.Any, 0);
                this.discoveryData.clientListener.ExclusiveAddressUse   = true;
                this.discoveryData.clientListener.Start();

                this.discoveryData.serverPort   = (UInt16)((IPEndPoint)this.discoveryData.clientListener.LocalEndpoint).Port;

                // Starts zeroed, so bytes not written below stay 0, such as the byte after the
                // 13-character sync text and the unused end of the identifier field.
                byte[] udpTxDiscoveryReply  = new byte[UDP_SERVER_DISCOVERY_REPLY_SIZE_PACKET];
                byte[] udpPacketTemp1       = Encoding.UTF8.GetBytes(UDP_SERVER_DISCOVERY_VALUE_SYNC_STRING);
                byte[] udpPacketTemp2       = null;
                int index                   = 0;

                while (index < udpPacketTemp1.Length) udpTxDiscoveryReply[UDP_SERVER_DISCOVERY_REPLY_POSITION_SYNC_STRING + index] = udpPacketTemp1[index++];

                // Command 2 in network order lands as bytes 00 00 00 02 at offsets 14 to 17.
                udpPacketTemp2                      = BitConverter.GetBytes((UInt32)(IPAddress.HostToNetworkOrder((Int32)(UDP_SERVER_DISCOVERY_REPLY_VALUE_COMMAND))));
                udpTxDiscoveryReply[UDP_SERVER_DISCOVERY_REPLY_POSITION_COMMAND + 0]                 = udpPacketTemp2[0];
                udpTxDiscoveryReply[UDP_SERVER_DISCOVERY_REPLY_POSITION_COMMAND + 1]                 = udpPacketTemp2[1];
                udpTxDiscoveryReply[UDP_SERVER_DISCOVERY_REPLY_POSITION_COMMAND + 2]                 = udpPacketTemp2[2];
                udpTxDiscoveryReply[UDP_SERVER_DISCOVERY_REPLY_POSITION_COMMAND + 3]                 = udpPacketTemp2[3];

                udpPacketTemp2                      = BitConverter.GetBytes((UInt16)(IPAddress.HostToNetworkOrder((Int16)(UDP_SERVER_DISCOVERY_REPLY_VALUE_VERSION))));
                udpTxDiscoveryReply[UDP_SERVER_DISCOVERY_REPLY_POSITION_VERSION + 0]                 = udpPacketTemp2[0];
                udpTxDiscoveryReply[UDP_SERVER_DISCOVERY_REPLY_POSITION_VERSION + 1]                 = udpPacketTemp2[1];

                udpPacketTemp1                      = Encoding.UTF8.GetBytes(discoveryData.serverIndentifier);
                index                               = 0;
                while (index < udpPacketTemp1.Length) udpTxDiscoveryReply[UDP_SERVER_DISCOVERY_REPLY_POSITION_IDENTIFIER + index] = udpPacketTemp1[index++];

                // The port is treated as Int16 only to use HostToNetworkOrder; for port 50000
                // (0xC350) the bytes at 52 and 53 become 0xC3, then 0x50.
                udpPacketTemp2                      = BitConverter.GetBytes((UInt16)(IPAddress.HostToNetworkOrder((Int16)(this.discoveryData.serverPort))));
                udpTxDiscoveryReply[UDP_SERVER_DISCOVERY_REPLY_POSITION_CONNECTION_PORT + 0]         = udpPacketTemp2[0];
                udpTxDiscoveryReply[UDP_SERVER_DISCOVERY_REPLY_POSITION_CONNECTION_PORT + 1]         = udpPacketTemp2[1];

                udpSender.Send(udpTxDiscoveryReply, udpTxDiscoveryReply.Length, localIPEP);

                DynoServer.logger.TYPE_Status(
                    "UDP SERVER DISCOVERY REPLY," +
                    this.discoveryData.clientAddress + "-" +
                    this.discoveryData.clientPort + "," +
                    "Allocated TCP port," +
                    this.discoveryData.serverPort
                    );

                udpSender.Close();

                return true;
            }
            catch (Exception ex)
            {
                DynoServer.logger.TYPE_Error(
                        "discoveryReply() failed," + this.discoveryThread.ToString() + "," +
                        ex.ToString().Replace(',', '-')
                        );
            }

            if (udpSender != null) { udpSender.Close(); }
            if (this.discoveryData.clientListener != null) { this.discoveryData.clientListener.Stop(); }

            return false;
        }

        /// <summary>
        /// True when the stored datagram is exactly 52 bytes, starts with the 13 sync characters,
        /// and carries command 1 and version 0 in network order; the identifier field is not
        /// checked here.
        /// </summary>
        private bool UDP_IsAServerDiscoveryPacket()
        {
            /* Validate the header */
            if ((this.UDP_RxPacket.Length == UDP_SERVER_DISCOVERY_SIZE_PACKET) &&
                (Encoding.ASCII.GetString(this.UDP_RxPacket, UDP_SERVER_DISCOVERY_POSITION_SYNC_STRING, 13) == UDP_SERVER_DISCOVERY_VALUE_SYNC_STRING) &&
                ((UInt32)(IPAddress.NetworkToHostOrder(BitConverter.ToInt32(this.UDP_RxPacket, UDP_SERVER_DISCOVERY_POSITION_COMMAND))) == UDP_SERVER_DISCOVERY_VALUE_COMMAND) &&
                ((UInt16)(IPAddress.NetworkToHostOrder(BitConverter.ToInt16(this.UDP_RxPacket, UDP_SERVER_DISCOVERY_POSITION_VERSION))) == UDP_SERVER_DISCOVERY_VALUE_VERSION)
                )
            {
                return true;
            }
            return false;
        }
    }
}
