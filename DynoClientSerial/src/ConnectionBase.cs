/*
 * Defines the connection layer that sits over a driver: ConnectionBase forwards status queries and
 * reads to its DriverBase port, while subclasses supply the port and implement opening, closing,
 * writing and the text description.
 */
using System;

namespace DynoClientSerial
{
    abstract class ConnectionBase
    {
        //Public Properties and Enums
        public enum STATUS_TYPES
        {
            NotConnected,
            Connected
        }//End Enum
        
        /// <summary>
        /// Reports the port's status, so a subclass constructor must assign port before this is
        /// read, because the base constructor leaves it null.
        /// </summary>
        public ConnectionBase.STATUS_TYPES Status
        {   //Read only property allows anyone to read it, but only the class to set it
            get
            {
                return port.Status;
            }//End get
        }//End status

        //Protected
        protected DriverBase port;

        //Public functions
        public ConnectionBase()
        {
            //Empty constructor
            port = null;
        }//End constructor

        public bool readConnection(ref CAN_Packet packet)
        {
            //cannot write "packet" as ref in interface as do not know children will implement this new keyword or not
            return (port.read(ref packet));
        }//End readConnection

        public abstract void openConnection();
        public abstract void closeConnection();
        public abstract void writeConnection(CAN_Packet txCAN_Packet);
        public abstract override string ToString();
    }//End class
}//End Namespace
