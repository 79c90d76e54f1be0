/*
 * Base for transport drivers: subclasses set the protected status that both Status and
 * ConnectionBase report, implement reading and writing, and do their work in driverThreadFunc
 * under the driverThread control object.
 */
using System;
using System.Collections.Generic;

namespace DynoClientSerial
{
    abstract class DriverBase
    {
        //Protected
        protected ConnectionBase.STATUS_TYPES status;
        protected Queue<CAN_Packet> RxCANBuffer = new Queue<CAN_Packet>();

        //Public 
        public ThreadControl driverThread = null;

        //Public Properties and Enums
        public ConnectionBase.STATUS_TYPES Status
        {   //Read only property allows anyone to read it, but only the class to set it
            get
            {
                return status;
            }//End get
        }//End Status

        //Public functions
        protected DriverBase()
        {
            //Empty constructor
        }//End constructor

        /// <summary>
        /// Hands back a result flag and fills the caller's packet through the ref parameter.
        /// </summary>
        public abstract bool read(ref CAN_Packet packet);
        public abstract void write(Byte[] txBuffer, int txLength);
        public abstract override string ToString();

        //Protected functions
        protected abstract ConnectionBase.STATUS_TYPES open();
        protected abstract ConnectionBase.STATUS_TYPES close();
        protected abstract void driverThreadFunc();
        /// <summary>
        /// Passing the array by ref also lets an implementation replace the caller's array, not
        /// just fill its contents.
        /// </summary>
        protected abstract uint readDirect(ref Byte[] rxBuffer);   //This needs the ref keyword to compile even though the variable is an array type
    }//End class
}//End Namespace
