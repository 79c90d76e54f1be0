using System;

namespace DynoClientECU
{
    /*
     * The connection hold the socket or USB port
     * Data received is placed within the queue
     * 
     * Can be used to send packets to the ECU bus
     * 
     * There are 2 connections:
     * 1) ethernet network for CAN
     * 2) USB for CANUSB
     */

    abstract class ConnectionBase
    {
        /// <summary>
        /// Stays here, not in the drivers, so both connection kinds and DriverBase share one status
        /// type.
        /// </summary>
        public enum STATUS_TYPES { NotConnected, Connected };

        /// <summary>
        /// Each subclass constructor must assign port; Status and readConnection dereference it
        /// with no null check.
        /// </summary>
        public DriverBase port;

        public ConnectionBase()
        {
            port = null;
        }

        abstract public void openConnection();
        abstract public void closeConnection();
        abstract public void writeConnection(CAN_Packet txCAN_Packet);
        abstract public override String ToString();

        public STATUS_TYPES Status
        {
            get { return port.Status; }
        }

        /// <summary>
        /// Returns the driver's result and fills packet through the reference when it is true.
        /// </summary>
        public bool readConnection(ref CAN_Packet packet)
        {
            return port.read(ref packet);
        }
    }
}
