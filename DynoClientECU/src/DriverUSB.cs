using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.CompilerServices;
using STATUS_TYPES = DynoClientECU.ConnectionBase.STATUS_TYPES;


namespace DynoClientECU
{
    /// <summary>
    /// Reads CAN frames from the USB adapter into a bounded queue and, on every pass, runs the
    /// decoder that matches EcuType.
    /// </summary>
    class DriverUSB : DriverBase
    {
        public const byte ECU_DEVICE_TYPE_HALTECH_V1     = 1;
        public const byte ECU_DEVICE_TYPE_MOTEC_V1       = 2;


        public const int DATA_COLLECTION_SLEEP_TIME = 10; // in msec

        public byte EcuType 
        { 
          get { return ecuType; } 
          set { ecuType = value; } 
         }

        /// <summary>
        /// A limit on each read pass keeps one busy pass from delaying the decoder.
        /// </summary>
        public const int MAX_PACKET_COUNT  = 50;	// max number of packet read per loop
        public const int MAXIMUM_QUEUE_SIZE = 1000;

        byte ecuType;
        string serialNumberUsbDongle;

        // CAN Interfacing operations
        // ------------------------------
        USBDeviceBase activeCanUsb;  // abstract which USBDevice we are using
        ProtocolHandler handler;
        Queue<CANUSB_Packet> incomingCANQueue;

        public ProtocolHandler Handler()
        {
            return handler;
        }

        public DriverUSB()
        {
            serialNumberUsbDongle = "";
            activeCanUsb = new USBDeviceGridConnect();
            incomingCANQueue = new Queue<CANUSB_Packet>();
            handler = new ProtocolHandler(ref incomingCANQueue);
            driverThread = new ThreadControl("driverThread->USB", new ThreadControl.threadDelegate(driverThreadFunc));
        }


        //Called to return data about the connection
        public override string ToString()
        {
            if( status == STATUS_TYPES.Connected)
                 return serialNumberUsbDongle;
            else return "";
        }

        public int numberOfPacketsWaiting()
        {
            int numberOfPackets = 0;
            lock (incomingCANQueue)
            {
                numberOfPackets = incomingCANQueue.Count;
            }
            return numberOfPackets;
        }

        // One type change at a time, so the filter and the decoder always get the same type
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void setEcuType(byte newEcuType)
        {
           // Serial port CAN configuration, ends with a CAN filter for "newEcuType"
           handler.setCANFilter(activeCanUsb, newEcuType);

           // Update our ecu type
           EcuType = newEcuType;
           // Frames queued under the old filter are dropped so the decoder never sees frames meant
           // for a different ECU.
           clearCANUSBQueue();
        }
           
        public void clearCANUSBQueue()
        {
            lock (incomingCANQueue)
            {
                incomingCANQueue.Clear();
            }
        }

        /// <summary>
        /// The USB side hands its frames to the ProtocolHandler queue rather than through
        /// read/write, so these do nothing.
        /// </summary>
        public override bool read(ref CAN_Packet packet)
        {
            return false;
        }

        public override void write(byte[] txBuffer, int txLength)
        {
                   
        }

        private void readUSBPort()
        {
            bool        readOk      = true;
            int         packetCount = 0;
            CANUSB_Packet packet;

            while (readOk && packetCount < MAX_PACKET_COUNT)
            {
                packet  = new CANUSB_Packet();
                readOk = activeCanUsb.Read(ref packet);
                if (readOk)
                {
                    savePacket(ref packet);
                    DynoClientECU.logger.TYPE_DataCanUsbLog("CANUSB Rxed.csv", packet);
                    packetCount++;
                    DynoClientECU.DEBUG_USB_Rx++;
                }
            }
        }
        
        //The driver thread.
        protected override void driverThreadFunc()
        {
                   
            try
            {
                driverThread.ThreadStatus = ThreadControl.THREAD_STATUS.Running;
                clearCANUSBQueue();
                
                while (driverThread.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated)
                {
                    if (status == STATUS_TYPES.NotConnected)
                    {
                        DynoClientECU.logger.TYPE_Status("Attempting connection to CANUSB port ...");
                        status = open();

                        if (status == STATUS_TYPES.Connected)
                        {
                            DynoClientECU.logger.TYPE_Status("... SUCCESS -> Connected to CANUSB port.");
                            // The filter is set again after every reconnect because a freshly
                            // opened adapter does not keep it; an unknown type just leaves the
                            // decoder idle.
                            // The type is read under the same lock, so a type set meanwhile
                            // by the main thread is not overwritten with the one before it.
                            lock (this)
                            {
                                setEcuType(ecuType);
                            }
                        }
                        else
                        {
                            DynoClientECU.logger.TYPE_Status("... FAILED -> CANUSB port not found.");
                            Thread.Sleep(500);
                        }
                    }
                    else
                    {
                        readUSBPort();

                       // according to the EcuType  we have to use a different handler
                        switch (this.EcuType)
                        {
                            case ECU_DEVICE_TYPE_HALTECH_V1:
                                handler.processHaltech();
                                break;
                            case ECU_DEVICE_TYPE_MOTEC_V1:
                                handler.processMotec();
                                break;
                        }
                        Thread.Sleep(DATA_COLLECTION_SLEEP_TIME);
                    }
                }
             }
            catch (Exception exc)
            {
                DynoClientECU.logger.TYPE_Error("USB driverThreadFunc failed.," + exc.ToString().Replace(',', '-'));
            }
            
            
            close();
            clearCANUSBQueue();
            driverThread.ThreadStatus = ThreadControl.THREAD_STATUS.Terminated;
        }

        private void savePacket(ref CANUSB_Packet rxBuf)
        {
            lock (incomingCANQueue)
            {
                // When the queue is full, new frames are dropped and older ones kept, so memory
                // stays bounded if the decoder falls behind.
                if( incomingCANQueue.Count < MAXIMUM_QUEUE_SIZE)
                incomingCANQueue.Enqueue(rxBuf);
            }
        }

        //Called to open a new connection to the
        //actual device.
         public override STATUS_TYPES open()
         {                      
            STATUS_TYPES    connectStatus = STATUS_TYPES.NotConnected;

            try
            {
                // The serial number only changes when inventory and read both succeed; otherwise
                // the previous value stays. Open is tried either way.
                if (activeCanUsb.Inventory()) // this will be slow as it has to send blank commands to see of port is open
               {            
                   if (activeCanUsb.ReadSerialNumber())
                   {
                       serialNumberUsbDongle = activeCanUsb.SerialNumber;
                   }
               }

                bool rtnStatus = activeCanUsb.Open();
                if (rtnStatus == true)
                {            
                    connectStatus = STATUS_TYPES.Connected;
                    // A new USB connection asks the network side to reconnect as well.
                    DynoClientECU.ResetNetworkConnection = true;
                    clearCANUSBQueue();
                }           
            }
                
            catch (Exception exc)
            {
                DynoClientECU.logger.TYPE_Error("CANUSB open failed.," + exc.ToString().Replace(',', '-'));
            }
             
            return connectStatus;
         }

        //Called to close an existing connection to the
        //actual device.
        public override STATUS_TYPES close()
        {
            // Returns Connected when the adapter fails to close, so callers can tell the device
            // may still be open.
            bool rtnStatus = activeCanUsb.Close();

            if (rtnStatus == true)
            {
                 return STATUS_TYPES.NotConnected;           
            }
            return STATUS_TYPES.Connected;               
        }
    }
}
