/*
 * Connects to the CANUSB device through a DriverUSB port. Opening and closing set the driver
 * thread's status flag, and writing sends the packet's wrapped form only while connected.
 */
using System;

namespace DynoClientECU
{
    /* Used for communication with CANUSB device */
    class ConnectionUSB : ConnectionBase
    {
        public ConnectionUSB()
        {
            port = new DriverUSB();
        }

        override public void openConnection()
        {
            port.driverThread.ThreadStatus = ThreadControl.THREAD_STATUS.Start;
        }

        override public void closeConnection()
        {
            port.driverThread.ThreadStatus = ThreadControl.THREAD_STATUS.RequestToTerminated;
        }

        override public void writeConnection(CAN_Packet txCAN_Packet)
        {
            if (ConnectionBase.STATUS_TYPES.Connected == Status)
            {
                byte[] msg = txCAN_Packet.getWrappedPacket();
                port.write(msg,msg.Length);
            }
        }

        override public String ToString()
        {
            return (port.ToString());
        }

        public int getPktsWaiting()
        {
            // The cast holds because the constructor sets port to a DriverUSB.
            return ((DriverUSB)port).numberOfPacketsWaiting();
        }
    }
}
