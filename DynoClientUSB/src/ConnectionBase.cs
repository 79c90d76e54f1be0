/*
 * Base for connections that hand status and reading over to a DriverBase held in port. The base
 * constructor sets port to null, so a derived constructor must assign it before Status or
 * readConnection is used.
 */
namespace DynoClientUSB
{
    abstract class ConnectionBase
    {
        public enum STATUS_TYPES { NotConnected = 0, Connected }

        public STATUS_TYPES Status
        {
            get { return port.Status; }
        }

        protected DriverBase port;

        public ConnectionBase()
        {
            port = null;
        }

        public abstract void openConnection();
        public abstract void closeConnection();
        public abstract void writeConnection(CAN_Packet txCAN_Packet);
        public bool readConnection(ref CAN_Packet packet) { return port.read(ref packet); }
        public abstract override string ToString();
    }
}
