/*
 * Base for drivers that own a worker thread, a connection status and a receive queue of CAN
 * packets. Connections read Status and call read and write, while derived drivers implement open,
 * close, raw reads and the thread body.
 */
using System.Collections.Generic;

namespace DynoClientUSB
{
    abstract class DriverBase
    {
        /// <summary>
        /// Null until a derived driver assigns it, and the connection classes dereference it in
        /// openConnection and closeConnection.
        /// </summary>
        public ThreadControl driverThread = null;
        protected ConnectionBase.STATUS_TYPES status;
        public ConnectionBase.STATUS_TYPES Status { get { return status; } }

        protected Queue<CAN_Packet> RxCANBuffer = new Queue<CAN_Packet>();

        protected DriverBase()
        { }

        public abstract bool read(ref CAN_Packet packet);
        public abstract void write(byte[] txBuffer, int txLength);

        public abstract override string ToString();

        protected abstract ConnectionBase.STATUS_TYPES open();
        protected abstract ConnectionBase.STATUS_TYPES close();
        protected abstract void driverThreadFunc();
        protected abstract uint readDirect(ref byte[] rxBuffer);
    }
}
