/*
 * Talks to a dyno over a serial port through COM_SerialPort, turning received bytes into
 * CAN_Packet objects queued in RxCANBuffer for read() and getPktsWaiting(). A driver thread opens
 * the port and reopens it after any failure. It hands each received byte to
 * CAN_Packet.checkForSerialPackets, which either returns a finished group of packets or asks for a
 * new group to be requested. While connected, it also sends requests for the dyno's serial number
 * and type about every 500 loop passes, until setSerialNumber and setDynoType store the values and
 * turn those requests off.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;

namespace DynoClientSerial
{
    class DriverSerial : DriverBase
    {
        COM_SerialPort serialDriver;

        /// <summary>
        /// True while the value is still to be requested; the driver thread resets both flags to
        /// true on every connection attempt, so they are asked for again after a reconnect.
        /// </summary>
        Boolean pollForSerialNumber;
        Boolean pollForDynoType;
        /// <summary>
        /// Empty until setSerialNumber is called.
        /// </summary>
        String serialNumber_DOS;
        UInt16 dynoType_DOS;

        //------------------------------------------------------------------------------------------------------
        public DriverSerial()
        {
            serialDriver = new COM_SerialPort();

            pollForSerialNumber = true;
            pollForDynoType = true;
            serialNumber_DOS = "";
            dynoType_DOS = 0;

            driverThread = new ThreadControl("driverThread->Serial", new ThreadControl.threadDelegate(this.driverThreadFunc));
        }

        //------------------------------------------------------------------------------------------------------
        public void setSerialNumber(String serialNumber)
        {
            serialNumber_DOS = serialNumber;
            // Clearing the flag stops the serial number request from the next polling pass on.
            pollForSerialNumber = false;
        }

        public void setDynoType(UInt16 dynoType)
        {
            dynoType_DOS = dynoType;
            pollForDynoType = false;
        }
        public UInt16 getDynoType()
        {
            return dynoType_DOS;
        }

        public override string
            ToString()
        {
            // Before setSerialNumber is called this gives an empty string even while connected.
            if (status == ConnectionBase.STATUS_TYPES.Connected)
            {
                return serialNumber_DOS;
            }
            else
                return "";
        }

        //------------------------------------------------------------------------------------------------------
        public override bool read(ref CAN_Packet packet)
        {
            try
            {
                // The driver thread enqueues under this same lock; an empty queue returns false at
                // once.
                lock (RxCANBuffer)
                {
                    if (RxCANBuffer.Count > 0)
                    {
                        packet = RxCANBuffer.Dequeue();
                        return true;
                    }
                }
            }
            catch(Exception e)
            {
                DynoClientSerial.logger.TYPE_Error("Serial Queue read failed.," + e.ToString().Replace(',', '-'));
            }

            return false;
        }

        //------------------------------------------------------------------------------------------------------
        public override void write(Byte[] txBuffer, int txLength)
        {
            try
            {
                // Also used by driverThreadFunc for polls and group requests; a failure marks the
                // port NotConnected, which makes the driver thread reopen it.
                serialDriver.sendData(txBuffer, txLength);

                ++DynoClientSerial.DEBUG_Serial_Tx;

                DynoClientSerial.logger.TYPE_DataLog("Serial Txed.csv", txBuffer, txLength);
            }
            catch (Exception e)
            {
                DynoClientSerial.logger.TYPE_Error("Serial write failed.," + e.ToString().Replace(',', '-'));
                status = ConnectionBase.STATUS_TYPES.NotConnected;
            }
        }

        //------------------------------------------------------------------------------------------------------
        public int
            getPktsWaiting()
        {
            int pktsWaiting = 0;

            try
            {
                lock (RxCANBuffer)
                {
                    // Read under the lock because the driver thread may be enqueuing at the same
                    // time; an error gives 0.
                    pktsWaiting = RxCANBuffer.Count;
                }
            }
            catch (Exception e)
            {
                DynoClientSerial.logger.TYPE_Error("Serial getPktsWaiting failed.," + e.ToString().Replace(',', '-'));
            }

            return pktsWaiting;
        }

        //------------------------------------------------------------------------------------------------------
        protected override void driverThreadFunc()
        {
            int i;
            UInt32 rxLength;
            Byte[] rxBuffer;
            // Passed by ref to checkForSerialPackets with every byte. After CAN_PACKETS_FOUND it
            // holds the finished CAN_Packet objects, and after REQUEST_NEW_GROUP its first item is
            // a byte used in the request.
            ArrayList rxCANbuffer;

            int timeout;
            Byte[] pollingPacket;

            try  //If the driver thread has problem (crash) the service is not aware 
            {     //so, the GUI still listening. Catch and log exception to stop the
                  //driver thread ONLY

                driverThread.ThreadStatus = ThreadControl.THREAD_STATUS.Running;

                lock (RxCANBuffer)
                {
                    RxCANBuffer.Clear();
                }

                rxLength = 0;
                rxBuffer = null;
                rxCANbuffer = new ArrayList ();
                rxCANbuffer.Clear();

                // Counts loop passes since the last poll; each pass sleeps at least 1 ms, so polls
                // go out about every half second or less often.
                timeout = 0;

                while (driverThread.ThreadStatus != ThreadControl.THREAD_STATUS.RequestToTerminated)
                {
                    if (status == ConnectionBase.STATUS_TYPES.NotConnected)
                    {
                        DynoClientSerial.logger.TYPE_Status("Attempting connection to Serial port ...");

                        // Both requests are re-enabled before each attempt so a newly connected
                        // dyno reports its serial number and type again.
                        pollForSerialNumber = true;
                        pollForDynoType = true;

                        // Reset so the first poll after connecting waits another 500 passes.
                        timeout = 0;

                        status = open();

                        if (status == ConnectionBase.STATUS_TYPES.Connected)
                        {
                            DynoClientSerial.logger.TYPE_Status("... SUCCESS -> Connected to Serial port.");
                        }
                        else
                        {
                            DynoClientSerial.logger.TYPE_Status("... FAILED -> Serial port not found.");
                            Thread.Sleep(500);
                        }
                    }
                    else
                    {
                        //Dyno may time out after 10 secs of a stream (8 packet) with no polling packet...
                        //So, poll periodically to make it stream continuously
                        ++timeout;
                        // Polls on the 501st pass, then counts from zero again.
                        if (timeout > 500)
                        {
                            timeout = 0;

                            if (pollForSerialNumber == true)
                            {   //Ask for: Dyno's Serial Number
                                pollingPacket = new Byte[10] { 0x37, 0x55, 0xA0, 0x05, 0x05, 0x00, 0x00, 0x00, 0x00, 0x00 };
                                int checksum = 0;
                                // The checksum takes the sum of bytes 0-8 modulo 256 and subtracts
                                // it from 0xFF, so all 10 bytes sum to 0xFF modulo 256; a sum of
                                // 0x1F5 masks to 0xF5 and gives 0x0A.
                                for (int cs = 0; cs <= 8; cs++)
                                {
                                    checksum = (checksum + pollingPacket[cs]) & 0xFF;
                                }
                                pollingPacket[9] = (Byte)(0xFF - checksum);

                                write(pollingPacket, pollingPacket.Length);
                            }
                            // Both requests go out in the same pass while neither value has been
                            // set.
                            if (pollForDynoType == true)
                            {   //Ask for: Dyno's Type
                                pollingPacket = new Byte[10] { 0x37, 0x55, 0xA0, 0x05, 0x05, 0x01, 0x00, 0x00, 0x00, 0x00 };
                                int checksum = 0;
                                for (int cs = 0; cs <= 8; cs++)
                                {
                                    checksum = (checksum + pollingPacket[cs]) & 0xFF;
                                }
                                pollingPacket[9] = (Byte)(0xFF - checksum);

                                write(pollingPacket, pollingPacket.Length);
                            }
                        }
                        
                        // readDirect replaces rxBuffer with this call's bytes and returns their
                        // count, or 0 when nothing arrived or on error, so the loop below stays
                        // within the buffer.
                        rxLength = readDirect(ref rxBuffer);

                        for (i = 0; i < rxLength; i++)
                        {
                            switch (CAN_Packet.checkForSerialPackets(ref rxCANbuffer, rxBuffer[i]))
                            {
                                case CAN_Packet.CAN_PKT_CHECKER_STATUS.CAN_PACKETS_FOUND:
                                    // The whole group is enqueued under one lock, so read() sees
                                    // either none of it or all of it.
                                    lock (RxCANBuffer)
                                    {
                                        DynoClientSerial.DEBUG_Serial_SupaPkts += 1;
                                        DynoClientSerial.DEBUG_Serial_SupaSubs = rxCANbuffer.Count;
                                        DynoClientSerial.DEBUG_Serial_Rx += rxCANbuffer.Count;

                                        for (int j = 0; j < rxCANbuffer.Count; j++) 
                                        {
                                            RxCANBuffer.Enqueue((CAN_Packet)rxCANbuffer[j]);
                                            DynoClientSerial.logger.TYPE_DataLog("Serial Rxed.csv", ((CAN_Packet)rxCANbuffer[j]).Data, 8);
                                        }
                                        // Records the timestamp of the group's last packet as
                                        // TSH*256+TSL; TSH 0x12 and TSL 0x34 give 4660.
                                        DynoClientSerial.DEBUG_Serial_Timestamp_IN = ((CAN_Packet)rxCANbuffer[rxCANbuffer.Count - 1]).TSH * 256 + ((CAN_Packet)rxCANbuffer[rxCANbuffer.Count - 1]).TSL;
                                        
                                        
                                        // Emptied so the next group is collected into an empty
                                        // list.
                                        rxCANbuffer.Clear();
                                    }
                                break;

                                case CAN_Packet.CAN_PKT_CHECKER_STATUS.REQUEST_NEW_GROUP:
                                    //Ask for: A new group
                                    pollingPacket = new Byte[7] { 0x37, 0x55, 0xA0, 0x02, 0x04, 0x00, 0x00};
                                    // Byte 5 takes the first list item, which must be a boxed Byte
                                    // for this unboxing cast to succeed.
                                    pollingPacket[5] = (Byte)rxCANbuffer[0];
                                    int checksum = 0;
                                    // Same checksum rule as the polls, computed over bytes 0-5 and
                                    // stored in byte 6.
                                    for (int cs = 0; cs <= 5; cs++)
                                    {
                                        checksum = (checksum + pollingPacket[cs]) & 0xFF;
                                    }
                                    pollingPacket[6] = (Byte)(0xFF - checksum);

                                    write(pollingPacket, pollingPacket.Length);

                                    // Clearing removes that byte so the next group starts from an
                                    // empty list.
                                    rxCANbuffer.Clear();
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
                DynoClientSerial.logger.TYPE_Error("Serial driverThreadFunc failed.," + e.ToString().Replace(',', '-'));
            }

            // Runs after a terminate request or an exception; the queue is then emptied so read()
            // returns nothing from the ended session.
            close();

            lock (RxCANBuffer)
            {
                RxCANBuffer.Clear();
            }

            driverThread.ThreadStatus = ThreadControl.THREAD_STATUS.Terminated;
        }

        //------------------------------------------------------------------------------------------------------
        protected override uint readDirect(ref Byte[] rxBuffer)
        {
            try
            {
                // Set to null first so a call that leaves it null counts as no data instead of
                // reusing the previous buffer.
                rxBuffer = null;
                serialDriver.receiveData(ref rxBuffer);
                if (rxBuffer != null)
                {
                    return (UInt32)rxBuffer.Length;
                }
            }
            catch(Exception e)
            {
                DynoClientSerial.logger.TYPE_Error("Serial direct read failed.," + e.ToString().Replace(',', '-'));
                status = ConnectionBase.STATUS_TYPES.NotConnected;
            }

            return 0;
        }

        //------------------------------------------------------------------------------------------------------
        protected override ConnectionBase.STATUS_TYPES open()
        {
            try
            {
                // A port still marked Connected is closed before being reopened.
                if (status == ConnectionBase.STATUS_TYPES.Connected)
                    close();

                serialDriver.open();

                status = ConnectionBase.STATUS_TYPES.Connected;
            }
            catch (Exception e)
            {
                DynoClientSerial.logger.TYPE_Error("Serial open failed.," + e.ToString().Replace(',', '-'));
                status = ConnectionBase.STATUS_TYPES.NotConnected;
            }

            return status;
        }

        //------------------------------------------------------------------------------------------------------
        protected override ConnectionBase.STATUS_TYPES close()
        {
            try
            {
                // Only a port marked Connected is closed; NotConnected is returned in every case,
                // even when close throws.
                if (status == ConnectionBase.STATUS_TYPES.Connected)
                {
                    serialDriver.close();
                    status = ConnectionBase.STATUS_TYPES.NotConnected;
                }
            }
            catch (Exception e)
            {
                DynoClientSerial.logger.TYPE_Error("Serial close failed.," + e.ToString().Replace(',', '-'));
            }

            return ConnectionBase.STATUS_TYPES.NotConnected;
        }
    }
}
