/*
 * Each ServerConnection wraps one registered client socket and runs a thread that receives raw
 * bytes from it and forwards every chunk to the connection's registered observers. Registration
 * links consumers to producers through observerAttach, which also adds reverse and sideways links
 * for Controller and Debugger modes; observerDetach removes single links. Each connection takes a
 * handle from a static set that no other live instance holds. The producer-list reply advertises
 * this handle, and consumers quote it to attach. A per-connection lock guards the observer list,
 * and the receive loop forwards over a snapshot of it.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Collections;

namespace DynoServer
{
    /// <summary>
    /// Per-connection state: the client's discovery data, the socket this connection owns and the
    /// list of ServerConnections that receive its data.
    /// </summary>
    class ServerConnectionData
    {
        public DiscoveryData discoveryData;
        public Socket incomingSocket;
        public ArrayList registeredObservers;

        public ServerConnectionData(DiscoveryData discoveryData, Socket incomingSocket)
        {
            this.discoveryData = new DiscoveryData();
            this.discoveryData.Copy(discoveryData);
            this.incomingSocket = incomingSocket;
            this.registeredObservers = new ArrayList();
            registeredObservers.Clear();
        }

    }

    class ServerConnection
    {
        /// <summary>
        /// Handles currently taken, shared by every instance and locked during allocation and
        /// release; they are stored as boxed ushort values, so Contains compares by value.
        /// </summary>
        private static ArrayList clientHandlesUsed = new ArrayList();
        private ushort connectionHandle;
        /// <summary>
        /// Fixed at construction from discoveryData.clientType.
        /// </summary>
        private DiscoveryData.ClientTypes connectionType;
        public ushort ConnectionHandle
        {
            get
            {
                return connectionHandle;
            }
        }
        public DiscoveryData.ClientTypes ConnectionType
        {
            get
            {
                return connectionType;
            }
        }
        private ServerConnectionData serverConnectionData;
        private object serverConnectionDataLockHandle;
        private byte[] dataStream;

        /// <summary>
        /// Largest chunk read per Receive; chunks are forwarded as received, not split into
        /// packets.
        /// </summary>
        private const int DATA_STREAM_SIZE = 32768;

        private ThreadControl serverConnectionThread;

        public enum ConnectModes
        {
            Unknown,
            Listener,
            Controller,
            Debugger
        }

        public ServerConnection(DiscoveryData discoveryData, Socket incomingSocket)
        {
            this.connectionType = discoveryData.clientType;

            this.serverConnectionDataLockHandle = new object();
            // The connection data is built before the handle is allocated, and the thread is
            // created here but runs only after startThread.
            this.serverConnectionData = new ServerConnectionData(discoveryData, incomingSocket);
            this.dataStream = new byte[DATA_STREAM_SIZE];
            this.serverConnectionThread = new ThreadControl("ServerConnection-"+ serverConnectionData.discoveryData.ToString(), new ThreadControl.threadDelegate(this.coreThread));


            // add the connectionHandle for quick referencing...
            ushort clientHandleSeed = 0;
            lock (ServerConnection.clientHandlesUsed)
            {
                // Picks the smallest unused handle from 1 upward. Example: with 1 and 2 taken and
                // 3 free, the handle is 3. If all of 1 to 65535 are taken, the ushort wraps to 0,
                // the loop stops, and 0 is stored and logged as a failed allocation.
                clientHandleSeed = 1;
                while (ServerConnection.clientHandlesUsed.Contains(clientHandleSeed) && (clientHandleSeed != 0))
                {
                    clientHandleSeed++;
                }
                this.connectionHandle = clientHandleSeed;
                ServerConnection.clientHandlesUsed.Add(this.connectionHandle);
            }

            if (this.connectionHandle == 0)
            {
                DynoServer.logger.TYPE_Error("ServerConnection() clientHandleSeed allocation failed.");      
            }

        }

        /// <summary>
        /// Handles are released only when the garbage collector finalizes the instance, not when
        /// the connection closes, so a closed connection's handle stays taken until then.
        /// </summary>
        ~ServerConnection() 
        {
            try
            {
                lock (ServerConnection.clientHandlesUsed)
                {
                    ServerConnection.clientHandlesUsed.Remove(connectionHandle);
                }
            }
            catch
            {
                DynoServer.logger.TYPE_Error("   ~ServerConnection(," + connectionHandle + ",) failed.");      
            }
        }

        public override string ToString()
        {
            return "" + (serverConnectionData.discoveryData.serverAddress) + "-" 
                      + (serverConnectionData.discoveryData.serverPort) + " to " 
                      + (serverConnectionData.discoveryData);
        }
        public byte[] getClientID()
        {
            return serverConnectionData.discoveryData.clientID;
        }

        public ushort getClientIDLength()
        {
            return (ushort)serverConnectionData.discoveryData.clientID.Length;
        }

        public string getClientIdentifier()
        {
            return serverConnectionData.discoveryData.clientIndentifier;
        }

        /// <summary>
        /// Encoded as the 1-byte controller flag in the producer-list reply.
        /// </summary>
        public byte HasClientController()
        {
            if (serverConnectionData.discoveryData.producerConnectedController == null)
            {
                return 0;
            }
            return 1;
        }

        public void startThread()
        {
            serverConnectionThread.ThreadStatus = ThreadControl.THREAD_STATUS.Start;
        }

        public void stopThread()
        {
            serverConnectionThread.ThreadStatus = ThreadControl.THREAD_STATUS.RequestToTerminated;
        }


        // The main service thread
        private void coreThread()
        {
            // Receive loop: it runs until a stop request, a zero-byte receive or any exception
            // such as the 30 s receive timeout, then detaches from DynoServerCore and closes the
            // socket.
            serverConnectionThread.ThreadStatus = ThreadControl.THREAD_STATUS.Running;

            lock (DynoServerCore.serverConnectionsLockHandle)
            {
                if (DynoServerCore.serverConnections != null)
                {
                    DynoServer.logger.TYPE_Status("SERVER registered connection made," + ToString() 
                                                        + ",Handle," + connectionHandle + ","
                                                        + "Connections," + DynoServerCore.getServerConnectionCount());      
                }
            }

            int numOfBytes = 0;

            while (serverConnectionThread.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated)
            {
                try
                {

                    // Blocks until data arrives or the socket's receive timeout expires; up to
                    // 32768 bytes are taken at a time.
                    numOfBytes = serverConnectionData.incomingSocket.Receive(dataStream);

                    // Zero bytes means the client closed its side, which ends the loop just as an
                    // error does.
                    if (numOfBytes > 0)
                    {
                        DynoServer.logger.TYPE_DataLog(ToString(), dataStream, numOfBytes);      

                        // Forward this data stream to observers, as listed now: other threads attach and
                        // detach them meanwhile
                        ArrayList observers;
                        lock (serverConnectionDataLockHandle)
                        {
                            observers = (ArrayList)serverConnectionData.registeredObservers.Clone();
                        }
                        // Walks the snapshot backwards; a failed send detaches only that observer,
                        // and the rest still receive the chunk.
                        for (int observerIndex = observers.Count - 1;
                            observerIndex >= 0; observerIndex--)
                        {
                            try
                            {
                                DynoServer.logger.TYPE_DataLog(((ServerConnection)observers[observerIndex]).ToString(), dataStream, numOfBytes);      

                                ((ServerConnection)observers[observerIndex]).serverConnectionData.incomingSocket.Send(dataStream, numOfBytes, SocketFlags.None);
                            }
                            catch
                            {
                                DynoServer.logger.TYPE_Status("UNGRACEFUL registered observer exit");
                                observerDetach((ServerConnection)observers[observerIndex]);
                            }
                        }
                    }
                    else
                    {
                        // No bytes received could be a graceful close down
                        lock (DynoServerCore.serverConnectionsLockHandle)
                        {
                            DynoServer.logger.TYPE_Status("UNGRACEFUL server connection exit (No Traffic)," + serverConnectionData.discoveryData.ToString()
                                                            + "," + serverConnectionData.discoveryData.clientIndentifier);
                        }
                        break;
                    }

                    Thread.Sleep(1);
                }
                catch
                {
                    lock (DynoServerCore.serverConnectionsLockHandle)
                    {
                        DynoServer.logger.TYPE_Status("UNGRACEFUL server connection exit (Receive Timeout)," + serverConnectionData.discoveryData.ToString());      
                    }
                    break;
                }
            }

            // update the logical heirachy
            DynoServerCore.serverConnectionDetach(this);

            // we've been asked to kill ourselves off..
            DynoServer.logger.TYPE_Status("Connections," + DynoServerCore.getServerConnectionCount());
            // The socket is closed here whatever ended the loop, after the connection has left
            // DynoServerCore.
            if ((serverConnectionData != null) && (serverConnectionData.incomingSocket != null))
            {
                serverConnectionData.incomingSocket.Close();
            }
            serverConnectionThread.ThreadStatus = ThreadControl.THREAD_STATUS.Terminated;
        }

///////////////////////////////////////////////////
        public bool observerAttach(ServerConnection connectionObserver, ServerConnection.ConnectModes connectMode)
        {
            // Adds connectionObserver to this connection's observers, refusing duplicates, itself
            // and a second Controller. For Controller and Debugger it also makes this connection
            // an observer of the new one, so traffic flows both ways. Debugger mode then adds the
            // new observer to each existing observer's list, so it hears every party. Controller
            // mode adds each existing observer to the controller's list, so they hear the
            // controller. The nested calls use Listener mode, which does no further linking.
            bool retValue = true;
            try
            {
                lock (serverConnectionDataLockHandle)
                {
                    if (serverConnectionData.registeredObservers.Contains(connectionObserver) == false)
                    {
                        // check that this observer is not us!!! avoids death spiral
                        if (this != connectionObserver)
                        {
                            // Consumers in Controller mode are limited to 1 per producer
                            if (connectMode == ServerConnection.ConnectModes.Controller)
                            {
                                // One controller per producer: the slot in this connection's
                                // discovery data is taken here and cleared by observerDetach.
                                if (serverConnectionData.discoveryData.producerConnectedController == null)
                                {
                                    serverConnectionData.discoveryData.producerConnectedController = connectionObserver;
                                    retValue = true;
                                }
                                else
                                {
                                    retValue = false;
                                }
                            }

                            if (retValue == true)
                            {
                                if (connectMode == ServerConnection.ConnectModes.Controller)
                                {
                                    DynoServer.logger.TYPE_Status("ATTACHED controller observer,"+connectionObserver.serverConnectionData.discoveryData.ToString()
                                                              + ",to," + serverConnectionData.discoveryData.ToString()
                                                              + ",Observers,"+(serverConnectionData.registeredObservers.Count+1));      
                                }
                                else
                                {
                                    DynoServer.logger.TYPE_Status("ATTACHED registered observer,"+connectionObserver.serverConnectionData.discoveryData.ToString()
                                                              + ",to," + serverConnectionData.discoveryData.ToString()
                                                              + ",Observers,"+(serverConnectionData.registeredObservers.Count+1));      
                                }
                                // Add this connection to our registered observer lists...
                                serverConnectionData.registeredObservers.Add(connectionObserver);
                            }
                        }
                        else
                        {
                            retValue = false;
                        }
                    }
                    else
                    {
                        retValue = false;
                    }
                }
                // The check for an existing reverse link avoids re-adding this connection, which
                // would fail as a duplicate and turn the whole attach into a failure.
                if ((retValue == true) && 
                    (connectMode == ServerConnection.ConnectModes.Controller || connectMode == ServerConnection.ConnectModes.Debugger) &&
                    (connectionObserver.serverConnectionData.registeredObservers.Contains(this) == false))
                {
                    // since the concept of attaching needs to be maintained we must listen for data originating from the controller..
                    // Not here..which is where the controller is attaching, but somewhere else deeper within our registered observers
                    retValue = connectionObserver.observerAttach(this, ServerConnection.ConnectModes.Listener);
                }

                if (retValue == true)
                {
                    // List sharing is limited to a controlling process internally, but listeners can request a list of all the producers...
                    if (connectMode == ServerConnection.ConnectModes.Debugger) // Debug only for list sharing....
                    {
                        // Existing links are skipped rather than re-attached, since a duplicate
                        // attach returns false; the first false result stops the loop, and links
                        // already made stay in place.
                        for (int index = 0;index<serverConnectionData.registeredObservers.Count;index++)
                        {
                            if (((ServerConnection)serverConnectionData.registeredObservers[index]).serverConnectionData.registeredObservers.Contains(connectionObserver) == false)
                            {
                                if ((ServerConnection)serverConnectionData.registeredObservers[index] != connectionObserver)
                                {
                                    retValue = ((ServerConnection)serverConnectionData.registeredObservers[index]).observerAttach(connectionObserver, ServerConnection.ConnectModes.Listener);
                                    if (retValue == false)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else if(connectMode == ServerConnection.ConnectModes.Controller)
                    {
                        // The loop stops at the first failure; links already made to the
                        // controller stay in place.
                        for (int index = 0;index<serverConnectionData.registeredObservers.Count;index++)
                        {
                            if (((ServerConnection)serverConnectionData.registeredObservers[index]).serverConnectionData.registeredObservers.Contains(connectionObserver) == false)
                            {
                                if ((ServerConnection)serverConnectionData.registeredObservers[index] != connectionObserver)
                                {
                                    retValue = connectionObserver.observerAttach((ServerConnection)serverConnectionData.registeredObservers[index], ServerConnection.ConnectModes.Listener);
                                    if (retValue == false)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

            }
            catch
            {
                // Any exception reports the attach as failed, which Registration turns into a FAIL
                // status byte for that producer.
                retValue = false;
            }

            return retValue;
        }

        public void observerDetach(ServerConnection connectionObserver)
        {
            // Removes one link in this direction only; a reverse link made for Controller or
            // Debugger mode stays until it is detached on the other connection. Clears the
            // controller slot when the observer was this producer's controller, and ignores null
            // or unregistered observers.
            lock (serverConnectionDataLockHandle)
            {
                if ((connectionObserver != null) &&
                    (serverConnectionData.registeredObservers != null) &&
                    (serverConnectionData.registeredObservers.Contains(connectionObserver) == true))
                {
                    // only for controllers at then moment
                    if (serverConnectionData.discoveryData.producerConnectedController == connectionObserver)
                    {
                        DynoServer.logger.TYPE_Status("DETACHED controller observer," + connectionObserver.serverConnectionData.discoveryData.ToString()
                                                                     + ",from," + serverConnectionData.discoveryData.ToString() 
                                                                     + ",Observers," + (serverConnectionData.registeredObservers.Count - 1));      
                        serverConnectionData.discoveryData.producerConnectedController = null;
                    }
                    else
                    {
                        DynoServer.logger.TYPE_Status("DETACHED registered observer," + connectionObserver.serverConnectionData.discoveryData.ToString()
                                                                     + ",from," + serverConnectionData.discoveryData.ToString() 
                                                                     + ",Observers," + (serverConnectionData.registeredObservers.Count - 1));      
                    }

                    serverConnectionData.registeredObservers.Remove(connectionObserver);
                }
            }
        }

    }
}
