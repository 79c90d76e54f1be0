/*
 * Base for the network and USB drivers. Each subclass sets status and driverThread and holds
 * received packets in RxCANBuffer. ConnectionBase reads Status and calls read and write through
 * this type.
 */
using System;
using System.Collections.Generic;

namespace DynoClientECU
{
    abstract class DriverBase
    {
        protected ConnectionBase.STATUS_TYPES status;
        /// <summary>
        /// Stays null until a subclass assigns it, and the connections' open and close use it
        /// directly.
        /// </summary>
        public ThreadControl driverThread = null;

        /// <summary>
        /// Holds received packets until read is called for them.
        /// </summary>
        protected Queue<CAN_Packet> RxCANBuffer = new Queue<CAN_Packet>();

        protected DriverBase()
        {
        }        

        public ConnectionBase.STATUS_TYPES Status
        {
            get { return status; }
        }

        abstract public bool read(ref CAN_Packet packet);
        abstract public void write(byte[] txBuffer, int txLength);
        abstract public override String ToString();
        abstract public ConnectionBase.STATUS_TYPES open();
        abstract public ConnectionBase.STATUS_TYPES close();
        abstract protected void driverThreadFunc();
    }
}
