/*
 * Runs one registration handshake. A thread polls the listener held in the shared discovery data,
 * accepts a single TCP connection, stops listening and reads length-prefixed packets from it. Each
 * packet starts with an 8-byte big-endian header: a 2-byte length, a 4-byte command and a 2-byte
 * version. Server control commands are acted on and the connection ends, while producer and
 * consumer registrations build a ServerConnection, attach it to DynoServerCore and answer the
 * client. On success the socket passes to that connection, whose thread starts only after this
 * handler has detached itself; otherwise the socket is closed here.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DynoServer
{
    /// <summary>
    /// Each instance accepts at most one connection and stops its listener afterwards, so it serves
    /// a single registration; its thread removes it from DynoServerCore when finished.
    /// </summary>
    class Registration
    {
        /// <summary>
        /// Number of 100 ms polls of the listener before giving up, so an idle listener is
        /// abandoned after about 4.9 s, because 49 sleeps happen before the count reaches zero.
        /// </summary>
        private const int TIMEOUT_RELOAD = 50;

        // Offsets within the tcp data packets
        private const int TCP_REG_REQUEST_POSITION_MSG_LENGTH = 0;
        /// <summary>
        /// The command is a 4-byte field after the 2-byte length, so the version begins at 6 and
        /// the header ends at 8; every packet shorter than 8 bytes is rejected.
        /// </summary>
        private const int TCP_REG_REQUEST_POSITION_COMMAND = 2;
        private const int TCP_REG_REQUEST_POSITION_VERSION = 6;
        /// <summary>
        /// Producer count and producer ID length share offset 8 because they belong to different
        /// commands; the per-command data always starts right after the header.
        /// </summary>
        private const int TCP_REG_REQUEST_POSITION_NUMOF_PRODUCERS = 8;
        private const int TCP_REG_REQUEST_POSITION_PRODUCER_ID_LENGTH = 8;
        /// <summary>
        /// Consumer requests carry 3-byte blocks from offset 10: a 2-byte producer handle, then one
        /// connect-mode byte, which is why the mode offset is 12. Example: the second block (index
        /// 1) has its handle at 13 and its mode at 15.
        /// </summary>
        private const int TCP_REG_REQUEST_POSITION_PRODUCER_HANDLES = 10;
        private const int TCP_REG_REQUEST_POSITION_PRODUCER_ID = 10;
        private const int TCP_REG_REQUEST_POSITION_CONSUMER_CONNECT_MODE = 12;

        private const uint TCP_REG_REQUEST_PRODUCER_COMMAND = 3;  // Do not change

        private const ushort TCP_REG_REQUEST_PRODUCER_VERSION = 0;  // Do not change

        /// <summary>
        /// A producer-list request is header-only, so it must be exactly 8 bytes long.
        /// </summary>
        private const ushort TCP_REG_REQUEST_PRODUCERLIST_LENGTH = 8; 
        private const uint TCP_REG_REQUEST_PRODUCERLIST_COMMAND = 4;  // Do not change

        private const ushort TCP_REG_REQUEST_PRODUCERLIST_VERSION = 0;  // Do not change

        private const uint TCP_REG_REQUEST_PRODUCERLIST_REPLY_COMMAND = 5;  // Do not change

        private const ushort TCP_REG_REQUEST_PRODUCERLIST_REPLY_VERSION = 0;  // Do not change

        /// <summary>
        /// Room reserved per producer in the list reply besides its ID: the 2-byte handle, 2-byte
        /// ID length and 1-byte controller flag use 5 bytes, leaving 32 for the UTF-8 client
        /// identifier.
        /// </summary>
        private const ushort TCP_REG_REQUEST_PRODUCERLIST_REPLY_PRODUCER_BLOCK_SIZE = 37;  // Do not change (+clientID Len)

        /// <summary>
        /// Reply header: the 8-byte common header plus a 2-byte producer count at offset 8.
        /// </summary>
        private const ushort TCP_REG_REQUEST_PRODUCERLIST_REPLY_DEFAULT_LENGTH = 10;

        private const uint TCP_REG_REQUEST_CONSUMER_COMMAND = 6;  // Do not change

        private const ushort TCP_REG_REQUEST_CONSUMER_VERSION = 0;  // Do not change

        private const ushort TCP_REG_REQUEST_CONSUMER_PRODUCER_BLOCK_SIZE = 3;  // Do not change


        private const uint TCP_REG_REQUEST_CONSUMER_REPLY_COMMAND = 7;  // Do not change

        private const ushort TCP_REG_REQUEST_CONSUMER_REPLY_VERSION = 0;  // Do not change

        /// <summary>
        /// Connect-mode byte values read from each consumer block; any other value maps to
        /// ConnectModes.Unknown.
        /// </summary>
        private const byte TCP_REG_REQUEST_CONSUMER_REPLY_CONNECT_LISTENER = 1;  // Do not change
        private const byte TCP_REG_REQUEST_CONSUMER_REPLY_CONNECT_CONTROLLER = 2;  // Do not change  
        private const byte TCP_REG_REQUEST_CONSUMER_REPLY_CONNECT_DEBUGGER = 3;  // Do not change  

        /// <summary>
        /// Status written back into each block's mode byte in the consumer reply.
        /// </summary>
        private const byte TCP_REG_REQUEST_CONSUMER_REPLY_REGSTATUS_OK = 0;  // Do not change    
        private const byte TCP_REG_REQUEST_CONSUMER_REPLY_REGSTATUS_FAIL = 1;  // Do not change    
        
        // Client registrations
        private ThreadControl registrationThread;
        /// <summary>
        /// Shared with the ServerConnection built here: clientType and clientID are set on it
        /// first, then it is handed to the ServerConnection constructor.
        /// </summary>
        private DiscoveryData discoveryData;
        /// <summary>
        /// Accepted client socket; it stays open only when a registration succeeds and the
        /// ServerConnection takes it over.
        /// </summary>
        private Socket incomingSocket;

        /// <summary>
        /// The thread is created here but runs only after startThread; the listener in
        /// discoveryData must already be started, since Pending throws otherwise and coreThread
        /// logs that as a failure.
        /// </summary>
        public Registration(DiscoveryData discoveryData)
        {
            this.discoveryData = new DiscoveryData();
            this.discoveryData.Copy(discoveryData);
            this.incomingSocket = null;
            this.registrationThread = new ThreadControl("RegistrationHandler-" + discoveryData, new ThreadControl.threadDelegate(this.coreThread));
        }

        public void startThread()
        {
            registrationThread.ThreadStatus = ThreadControl.THREAD_STATUS.Start;
        }

        public void stopThread()
        {
            // The stop request is only seen between listener polls; once a connection is accepted
            // the handshake runs to completion regardless.
            registrationThread.ThreadStatus = ThreadControl.THREAD_STATUS.RequestToTerminated;
        }

        ///////////////////-----------------------------------//////////////////////
        private void coreThread()
        {
            // Waits for one connection and runs the handshake; every path falls through to the
            // cleanup below, so the listener is always stopped and the handler always detaches
            // from DynoServerCore.
            registrationThread.ThreadStatus = ThreadControl.THREAD_STATUS.Running;

            bool validRegistration = false;
            ServerConnection serverConnection = null;

            // Prepare for accepting connections
            try
            {
                int connectionTimeout = TIMEOUT_RELOAD;
                // Polls with Pending rather than blocking in AcceptSocket so that a stop request
                // or the poll limit can end the wait.
                while (registrationThread.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated)
                {
                    // Check for pending process connections
                    if (discoveryData.clientListener.Pending())
                    {
                        incomingSocket = discoveryData.clientListener.AcceptSocket();
                        // Only one client is served per listener, so accepting stops as soon as
                        // one connection is taken.
                        discoveryData.clientListener.Stop();
                        // Records the client's port and the local address the connection arrived
                        // on; serverAddress appears in the log line below.
                        discoveryData.clientPort = ((IPEndPoint)incomingSocket.RemoteEndPoint).Port;
                        discoveryData.serverAddress = ((IPEndPoint)incomingSocket.LocalEndPoint).Address;
                        DynoServer.logger.TYPE_Status("ACCEPTED TCP connection," + discoveryData.serverAddress 
															+ "-" + discoveryData.serverPort
															+ ",to," + discoveryData.ToString());
                        
                        // A non-null result means a producer or consumer was registered and
                        // attached to DynoServerCore; control commands and failures both return
                        // null and are logged as failed here.
                        serverConnection = validRegistrationDetails();
                        if (serverConnection != null)
                        {
                            validRegistration = true;
                        }
                        else
                        {
                            DynoServer.logger.TYPE_Error("FAILED registration packet found," + discoveryData.ToString());      
                        }
                        break;
                    }
                    else
                    {
                        // Example: starting at 50, the 50th empty poll brings the count to 0 and
                        // gives up after 49 sleeps of 100 ms.
                        connectionTimeout--;
                        if (connectionTimeout == 0)
                        {
                            DynoServer.logger.TYPE_Error("FAILED registration connection timeout," + discoveryData.ToString());
                            break;
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                    }
                }
            }
            catch
            {
                // Exceptions from the listener or the accept end the wait; the cleanup below still
                // runs.
                DynoServer.logger.TYPE_Error("Registration coreThread failed," + registrationThread.ToString());      
            }

            if (discoveryData.clientListener != null)
            {
                discoveryData.clientListener.Stop();
            }

            // enusre the socket is closed no matter what...
            if ((validRegistration == false) && (incomingSocket != null))
            {
                incomingSocket.Close();
            }

            // The handler leaves DynoServerCore before the connection thread starts, so it is gone
            // by the time the connection begins serving.
            DynoServerCore.registrationConnectionDetach(this);

            if ((validRegistration == true) && (serverConnection != null))
            {
                // The ServerConnection now owns the socket; its thread receives and forwards data
                // and closes the socket when it ends.
                serverConnection.startThread();
            }

            registrationThread.ThreadStatus = ThreadControl.THREAD_STATUS.Terminated;
        }

        /////////////////////////////////////////////////
        private ServerConnection validRegistrationDetails()
        {
            // Reads packets until a command completes the handshake, returning the registered
            // ServerConnection or null. A producer-list request, the two reply commands and
            // unknown commands leave the loop running for the next packet; every other handled
            // command ends it. A missing or short packet ends it with null, and any exception
            // detaches a connection that was already attached.
            ServerConnection serverConnection = null;
            try
            {
                // Apply settings to the tcpSocket...
                if (initialiseSocket() == true)
                {
                    // receive registration details
                    bool regCompleted = false;
                    byte[] rxBuffer;
                    do
                    {
                        // Blocks for up to the 5 s receive timeout set by initialiseSocket; a
                        // timeout, a closed connection or a malformed length yields null.
                        rxBuffer = getNextPacket();

                        // Verify packet length?
                        if ((rxBuffer != null) && (rxBuffer.Length >= 8))
                        {
                            // Process the data
                            uint command = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(rxBuffer, TCP_REG_REQUEST_POSITION_COMMAND));
                            // Both header fields are big-endian on the wire, so they are swapped
                            // to host order before comparing; the command is read from offset 2
                            // and the version from offset 6.
                            ushort version = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rxBuffer, TCP_REG_REQUEST_POSITION_VERSION));

                            // Each handled case accepts its packet only when the version matches
                            // and, where checked, the total length is exact; otherwise the packet
                            // is dropped without a reply.
                            switch (command)
                            {
                                case ServerCommands.TCP_SERVER_KILL_SERVER_VALUE_COMMAND:
                                {
                                    if (version == ServerCommands.TCP_SERVER_KILL_SERVER_VALUE_VERSION)
                                    {
                                        // Only a client on this machine may end the service
                                        IPAddress clientAddress = ((IPEndPoint)incomingSocket.RemoteEndPoint).Address;
                                        // Only a client on the loopback address or on the server's
                                        // own address may stop the server, and the packet must
                                        // have the exact kill length.
                                        if ((rxBuffer.Length == ServerCommands.TCP_SERVER_KILL_SERVER_VALUE_LENGTH) &&
                                            (IPAddress.IsLoopback(clientAddress) || clientAddress.Equals(DynoServer.getDynoServerIPAddressObject())))
                                        {
                                            // process the version, if supported...
                                            string[] args = new string[1];
                                            args[0] = "e";
                                            CommandLine.Process(args); // execute the exit command in here..
                                        }
                                    }

                                    // ignore any issues, kill the thread...close the socket and return
                                    regCompleted = true;

                                    break;
                                }
                                case ServerCommands.TCP_SERVER_VERBOSE_MODE_VALUE_COMMAND:
                                {
                                    if (version == ServerCommands.TCP_SERVER_VERBOSE_MODE_VALUE_VERSION)
                                    {
                                        // The whole packet, header included, is passed to
                                        // processVerboseCommand.
                                        if (rxBuffer.Length == ServerCommands.TCP_SERVER_VERBOSE_MODE_VALUE_LENGTH)
                                        {
                                            // process the version, if supported...
                                            ServerCommands.processVerboseCommand(rxBuffer);
                                        }
                                    }

                                    // ignore any issues, kill the thread...close the socket and return
                                    regCompleted = true;

                                    break;
                                }
                                case ServerCommands.TCP_SERVER_STATUS_REQUEST_VALUE_COMMAND:
                                {
                                    if (version == ServerCommands.TCP_SERVER_STATUS_REQUEST_VALUE_VERSION)
                                    {
                                        if (rxBuffer.Length == ServerCommands.TCP_SERVER_STATUS_REQUEST_VALUE_LENGTH)
                                        {
                                            // process the version, if supported...
                                            byte[] dataMessage = ServerCommands.processStatusCommand();
                                            // A null status message sends nothing; the handshake
                                            // still ends and the connection is closed.
                                            if (dataMessage != null)
                                            {
                                                incomingSocket.Send(dataMessage);
                                            }
                                        }
                                    }

                                    // ignore any issues, kill the thread...close the socket and return
                                    regCompleted = true;

                                    break;
                                }
                                case TCP_REG_REQUEST_PRODUCER_COMMAND:
                                {
                                    // Process TCP_REG_REQUEST_PRODUCER_COMMAND
                                    if (version == TCP_REG_REQUEST_PRODUCER_VERSION)
                                    {
                                        // The ID length is a big-endian 16-bit field at offset 8,
                                        // and the ID bytes follow from offset 10. Example: a
                                        // clientIDLength of 6 requires a packet of exactly 16
                                        // bytes.
                                        ushort clientIDLength = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rxBuffer, TCP_REG_REQUEST_POSITION_PRODUCER_ID_LENGTH));
                                        
                                        //  Check valid lengths for data
                                        if (rxBuffer.Length == (TCP_REG_REQUEST_POSITION_PRODUCER_ID + clientIDLength))
                                        {
                                            // Extract clientID
                                            discoveryData.clientID = new byte[clientIDLength];
                                            // The ID is stored in the shared discovery data before
                                            // the ServerConnection is built, so getClientIDLength
                                            // and getClientID on that connection report it in
                                            // later producer-list replies.
                                            for (int index = 0; index < clientIDLength;index++)
                                            {
                                                discoveryData.clientID[index] = rxBuffer[TCP_REG_REQUEST_POSITION_PRODUCER_ID + index];
                                            }

                                            // clientType must be set before the constructor, which
                                            // reads it into ConnectionType; producer-list replies
                                            // select producers by that type.
                                            discoveryData.clientType = DiscoveryData.ClientTypes.Producer;
                                            serverConnection = new ServerConnection(discoveryData, incomingSocket);
                                            // Attached before its thread starts, so the producer
                                            // is listed and reachable by its handle right away; a
                                            // packet whose lengths disagree leaves
                                            // serverConnection null, and the socket is then
                                            // closed.
                                            DynoServerCore.serverConnectionAttach(serverConnection);
                                            DynoServer.logger.TYPE_Status("REGISTERED Producer," + discoveryData.ToString() + "," + discoveryData.clientIndentifier);
                                        }
                                    }

                                    // ignore any issues, kill the thread...close the socket and return
                                    regCompleted = true;

                                    break;
                                }
                                case TCP_REG_REQUEST_PRODUCERLIST_COMMAND:
                                {
                                    // Process TCP_REG_REQUEST_PRODUCERLIST_COMMAND
                                    if (version == TCP_REG_REQUEST_PRODUCERLIST_VERSION)
                                    {
                                        // The request carries only the header, so it must be
                                        // exactly 8 bytes.
                                        if (rxBuffer.Length == TCP_REG_REQUEST_PRODUCERLIST_LENGTH)
                                        {
                                            // send a response to the Consumer Client with the latest list of connected clients
                                            byte[] dataToSend = generateProducerListReplyMsg();
                                            if (dataToSend != null)
                                            {
                                                incomingSocket.Send(dataToSend);
                                            }
                                        }
                                    }

                                    // regCompleted stays false, so the same connection may follow
                                    // the list request with a producer or consumer registration;
                                    // the next read again waits up to 5 s.
                                    break;
                                }
                                case TCP_REG_REQUEST_CONSUMER_COMMAND:
                                {
                                    // Process TCP_REG_REQUEST_CONSUMER_COMMAND
                                    if (version == TCP_REG_REQUEST_CONSUMER_VERSION)
                                    {
                                        ushort producerCount = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rxBuffer, TCP_REG_REQUEST_POSITION_NUMOF_PRODUCERS));

                                        // At least one block is required and the packet must hold
                                        // all of them. Example: 2 producers need 10 + 2 × 3 = 16
                                        // bytes; longer packets are accepted and their extra bytes
                                        // are echoed back unchanged.
                                        if ((producerCount > 0) && (rxBuffer.Length >= TCP_REG_REQUEST_POSITION_PRODUCER_HANDLES + (producerCount * TCP_REG_REQUEST_CONSUMER_PRODUCER_BLOCK_SIZE)))
                                        {
                                            discoveryData.clientType = DiscoveryData.ClientTypes.Consumer;
                                            serverConnection = new ServerConnection(discoveryData, incomingSocket);

                                            if (serverConnection != null)
                                            {
                                                // The consumer is attached before its producers are
                                                // linked, so it already has a handle when
                                                // observerAttach runs.
                                                DynoServerCore.serverConnectionAttach(serverConnection);

                                                // Each block is linked independently; a producer's
                                                // running thread can start sending its data to this
                                                // consumer as soon as observerAttach adds it,
                                                // possibly before the reply below is sent.
                                                for (int index = 0; index < producerCount; index++)
                                                {
                                                    // Example: for index 1 the handle is read from
                                                    // offset 13 and the mode byte from offset 15.
                                                    ushort producerHandle = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rxBuffer, TCP_REG_REQUEST_POSITION_PRODUCER_HANDLES + (index * TCP_REG_REQUEST_CONSUMER_PRODUCER_BLOCK_SIZE)));
                                                    
                                                    ServerConnection.ConnectModes connectMode;

                                                    // Unknown modes still attach, because observerAttach
                                                    // treats every mode other than Controller and
                                                    // Debugger as a plain listener.
                                                    switch (rxBuffer[TCP_REG_REQUEST_POSITION_CONSUMER_CONNECT_MODE + (index * TCP_REG_REQUEST_CONSUMER_PRODUCER_BLOCK_SIZE)])
                                                    {
                                                        case TCP_REG_REQUEST_CONSUMER_REPLY_CONNECT_LISTENER:
                                                        {
                                                            connectMode = ServerConnection.ConnectModes.Listener;
                                                            break;
                                                        }
                                                        case TCP_REG_REQUEST_CONSUMER_REPLY_CONNECT_CONTROLLER:
                                                        {
                                                            connectMode = ServerConnection.ConnectModes.Controller;
                                                            break;
                                                        }
                                                        case TCP_REG_REQUEST_CONSUMER_REPLY_CONNECT_DEBUGGER:
                                                        {
                                                            connectMode = ServerConnection.ConnectModes.Debugger;
                                                            break;
                                                        }
                                                        default:
                                                        {
                                                            connectMode = ServerConnection.ConnectModes.Unknown;
                                                            break;
                                                        }
                                                    }

                                                    // A handle for which DynoServerCore returns no
                                                    // connection gets a FAIL status for that block.
                                                    ServerConnection theConnection = DynoServerCore.getConnectionFromHandle(producerHandle);

                                                    if (theConnection != null)
                                                    {
                                                        // observerAttach fails when the consumer is already
                                                        // attached, when it is the producer itself, or when
                                                        // the Controller slot of that producer is already
                                                        // taken.
                                                        if (theConnection.observerAttach(serverConnection, connectMode) == true)
                                                        {
                                                            // Successfully connected.
                                                            rxBuffer[TCP_REG_REQUEST_POSITION_CONSUMER_CONNECT_MODE + (index * TCP_REG_REQUEST_CONSUMER_PRODUCER_BLOCK_SIZE)] = TCP_REG_REQUEST_CONSUMER_REPLY_REGSTATUS_OK;
                                                        }
                                                        else
                                                        {
                                                            // TCP_REG_REQUEST_CONSUMER_REPLY_REGSTATUS_FAIL
                                                            rxBuffer[TCP_REG_REQUEST_POSITION_CONSUMER_CONNECT_MODE + (index * TCP_REG_REQUEST_CONSUMER_PRODUCER_BLOCK_SIZE)] = TCP_REG_REQUEST_CONSUMER_REPLY_REGSTATUS_FAIL;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // A producer that is not connected: TCP_REG_REQUEST_CONSUMER_REPLY_REGSTATUS_FAIL
                                                        rxBuffer[TCP_REG_REQUEST_POSITION_CONSUMER_CONNECT_MODE + (index * TCP_REG_REQUEST_CONSUMER_PRODUCER_BLOCK_SIZE)] = TCP_REG_REQUEST_CONSUMER_REPLY_REGSTATUS_FAIL;
                                                    }

                                                }

                                                // update the datagram header...7 as command, 0 as version
                                                byte[] cmdBytes = BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder((int)TCP_REG_REQUEST_CONSUMER_REPLY_COMMAND));
                                                // The request buffer is reused as the reply: each
                                                // block's mode byte now holds its status, and only
                                                // the command and version fields of the header
                                                // change, so the length field still matches.
                                                for (int index = 0; index < cmdBytes.Length; index++)
                                                {
                                                    rxBuffer[TCP_REG_REQUEST_POSITION_COMMAND + index] = cmdBytes[index];
                                                }
                                                cmdBytes = BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)TCP_REG_REQUEST_CONSUMER_REPLY_VERSION));
                                                for (int index = 0; index < cmdBytes.Length; index++)
                                                {
                                                    rxBuffer[TCP_REG_REQUEST_POSITION_VERSION + index] = cmdBytes[index];
                                                }

                                                // send a response to the Consumer Client acknowledging the connection
                                                incomingSocket.Send(rxBuffer);

                                                DynoServer.logger.TYPE_Status("REGISTERED Consumer," + discoveryData.ToString() + "," + discoveryData.clientIndentifier);                                                
                                            }
                                        }
                                    }

                                    // ignore any issues, kill the thread...close the socket and return
                                    regCompleted = true;

                                    break;
                                }
                                case TCP_REG_REQUEST_PRODUCERLIST_REPLY_COMMAND:
                                {
                                    // Reply commands are not acted on when sent by a client; they
                                    // are skipped and the next packet is read.
                                    break;
                                }
                                case ServerCommands.TCP_SERVER_STATUS_REPLY_VALUE_COMMAND:
                                {
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // A missing or short packet ends the handshake without a connection,
                            // even after a producer-list reply has been sent.
                            serverConnection = null;
                            break;
                        }

                    } while (regCompleted == false);

                    // Set the timeout on the socket to more suitable values for runtimes
                    incomingSocket.ReceiveTimeout = 30000;
                }
            }
            catch
            {
                // A connection attached before the failure is detached again, its socket is closed
                if (serverConnection != null)
                {
                    DynoServerCore.serverConnectionDetach(serverConnection);
                }
                serverConnection = null;
            }
            // Null for control commands, failed checks or errors; otherwise the connection, whose
            // socket now has the 30 s receive timeout that its receive loop runs under.
            return serverConnection;
        }

        /// <summary>
        /// Reads one length-prefixed packet: the 2-byte big-endian length counts itself, so a
        /// length of 16 means 14 more bytes follow. Any failure is logged and returns null. This
        /// includes the 5 s receive timeout, a closed connection, or a length below 2 that breaks
        /// the indexing.
        /// </summary>
        private byte[] getNextPacket()
        {	
		    byte[] packet;
		    try
		    {
			    // receive enough data bytes to determine the message length
			    byte[] rxBuffer = new byte[2];

			    receiveAll(rxBuffer, 0, 2);
			    
			    // The cast to ushort keeps lengths up to 65535 positive after the swap to host
			    // order.
			    int dataLength = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rxBuffer,0));

			    // create the correct sized packet...and init
			    packet = new byte[dataLength];

			    // save the bytes we've already got...damn pointers
			    packet[0] = rxBuffer[0];
			    // The length bytes stay at the front so that command offsets refer to the full
			    // packet.
			    packet[1] = rxBuffer[1];
			    
			    // receive the remainder of the datagram
			    receiveAll(packet, 2, dataLength - 2);
		    }
		    catch
		    {
			    packet = null;
                DynoServer.logger.TYPE_Error("Timeout waiting for packet,"+discoveryData.ToString());      
		    }
		    return packet;
        }

        // A packet may arrive split over several segments: receive until all its bytes are in
        private void receiveAll(byte[] buffer, int offset, int size)
        {
            // Receive may return fewer bytes than asked; the offset and remaining count advance
            // until size reaches zero.
            while (size > 0)
            {
                int received = incomingSocket.Receive(buffer, offset, size, SocketFlags.None);
                // Zero bytes means the peer closed its side; raising it as an exception makes
                // getNextPacket return null instead of looping forever.
                if (received == 0)
                {
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
                offset += received;
                size -= received;
            }
        }

        ///////////////////////////////////////////////////////////
        private bool initialiseSocket()
        {
            // Handshake settings: reads time out after 5 s and sends after 10 s, and Nagle's
            // algorithm is off so small replies go out at once. Returns false if the socket
            // rejects any option.
            bool retValue = true;
            try
            {
                // init socket
                incomingSocket.LingerState = new LingerOption(true, 0);
                incomingSocket.NoDelay = true;
                incomingSocket.ReceiveBufferSize = 16384; // 16k
                incomingSocket.ReceiveTimeout = 5000;
                incomingSocket.SendBufferSize = 16384;// 16k
                incomingSocket.SendTimeout = 10000;

            }
            catch
            {
                retValue = false;
                DynoServer.logger.TYPE_Error("Initialise socket failed");      
            }

            return retValue;
        }


        /////////////////////////////////////////////////////////////
        private byte[] generateProducerListReplyMsg()
        {
            // Builds the list reply in two passes under serverConnectionsLockHandle, first sizing
            // the message from every Producer connection, then filling it in the same order.
            // Holding the lock across both passes keeps the list unchanged between them. Returns
            // null if anything throws, and then nothing is sent.
            byte[] message = null;

            try
            {
                ushort numOfProducers = 0;

                // Example: producers with 4- and 6-byte IDs give 10 + (37 + 4) + (37 + 6) = 94
                // bytes.
                ushort totalMessageLength = TCP_REG_REQUEST_PRODUCERLIST_REPLY_DEFAULT_LENGTH;

                // lock the critical sections
                lock (DynoServerCore.serverConnectionsLockHandle)
                {
                    // determine room for the list when built...
                    if (DynoServerCore.serverConnections != null)
                    {
                        foreach (ServerConnection connection in DynoServerCore.serverConnections)
                        {
                            if (connection.ConnectionType == DiscoveryData.ClientTypes.Producer)
                            {
                                numOfProducers++;
                                totalMessageLength = (ushort)(totalMessageLength + connection.getClientIDLength() + TCP_REG_REQUEST_PRODUCERLIST_REPLY_PRODUCER_BLOCK_SIZE);
                            }

                            
                        }
                    }

                    // build the message...

                    // allocate the data and clear out
                    message = new byte[totalMessageLength];
                    // The new array is zero-filled, so reserved bytes a producer does not use stay
                    // zero in its block.
                    int index = 0;

                    // add the overall length at the front
                    byte[] netBytes = BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)totalMessageLength));
                    for (index = 0; index < netBytes.Length; index++)
                        message[TCP_REG_REQUEST_POSITION_MSG_LENGTH + index] = netBytes[index];

                    // add the header in now...
                    netBytes = BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder((int)TCP_REG_REQUEST_PRODUCERLIST_REPLY_COMMAND));
                    for (index = 0; index < netBytes.Length; index++)
                        message[TCP_REG_REQUEST_POSITION_COMMAND + index] = netBytes[index];

                    netBytes = BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)TCP_REG_REQUEST_PRODUCERLIST_REPLY_VERSION));
                    for (index = 0; index < netBytes.Length; index++)
                        message[TCP_REG_REQUEST_POSITION_VERSION + index] = netBytes[index];

                    // add the producer count
                    netBytes = BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)numOfProducers));
                    for (index = 0; index < netBytes.Length; index++)
                        message[TCP_REG_REQUEST_POSITION_NUMOF_PRODUCERS + index] = netBytes[index];

                    if (numOfProducers > 0)
                    {
                        // Producer blocks start right after the 10-byte header and vary in length
                        // with each ID and identifier.
                        ushort position = TCP_REG_REQUEST_PRODUCERLIST_REPLY_DEFAULT_LENGTH;
                        ushort clientIDLength = 0;
                        // add the Producers details...
                        if (DynoServerCore.serverConnections != null)
                        {
                            foreach (ServerConnection connection in DynoServerCore.serverConnections)
                            {
                                if (connection.ConnectionType == DiscoveryData.ClientTypes.Producer)
                                {
                                    // add the clientHandle
                                    netBytes = BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)connection.ConnectionHandle));
                                    for (index = 0; index < netBytes.Length; index++)
                                        message[position + index] = netBytes[index];
                                    position += sizeof(ushort);

                                    // add the ID length
                                    clientIDLength = connection.getClientIDLength();
                                    netBytes = BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)clientIDLength));
                                    for (index = 0; index < netBytes.Length; index++)
                                        message[position + index] = netBytes[index];
                                    position += sizeof(ushort);

                                    // add the clientID...overflows if its lenght is reported wrongly... no reason for it!!
                                    netBytes = connection.getClientID();
                                    for (index = 0; index < netBytes.Length; index++)
                                        message[position + index] = netBytes[index];
                                    position += clientIDLength;

                                    // Add the client Identifier...
                                    netBytes = System.Text.Encoding.UTF8.GetBytes(connection.getClientIdentifier());
                                    // The UTF-8 identifier has no length field of its own; it
                                    // fills the bytes between the ID and the flag and must fit in
                                    // the 32 bytes reserved for it.
                                    for (index = 0; index < netBytes.Length; index++)
                                        message[position + index] = netBytes[index];
                                    position += (ushort)netBytes.Length;

                                    // Add in an attachment flag for other producers...depricated now as controllers are separated onto unique clients...
                                    message[position] = connection.HasClientController();
                                    // Each block ends with the controller flag: 1 when a
                                    // controller is attached to that producer, 0 otherwise.
                                    position++;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                DynoServer.logger.TYPE_Error("generateProducerListReplyMsg() failed");      
            }
            return message;
        }

    }
}
