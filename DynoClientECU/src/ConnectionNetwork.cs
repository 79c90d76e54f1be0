/*
 * Sends CAN packets over an IP network to the ethernet device through a DriverNetwork port.
 * openConnection and closeConnection only set the driver thread's status flag, so the thread
 * itself opens or closes the link. writeConnection packs a CAN packet behind a fixed header and
 * sends it only while the port reports Connected.
 */
using System;
using System.Text;
using System.Net;

namespace DynoClientECU
{
    /* Used for the connection to the ethernet port
     * (also could be used for any IP network) 
     */
    class ConnectionNetwork : ConnectionBase
    {
        public ConnectionNetwork(String serialNumber)
            : base()
        {
            port = new DriverNetwork(serialNumber);
        }

        override public void openConnection()
        {
            // Only sets the flag; nothing connects until the driver thread acts on it.
            port.driverThread.ThreadStatus = ThreadControl.THREAD_STATUS.Start;
        }

        override public void closeConnection()
        {
            port.driverThread.ThreadStatus = ThreadControl.THREAD_STATUS.RequestToTerminated;
        }

        override public void writeConnection(CAN_Packet txCAN_Packet)
        {
            // While not connected, the packet is dropped without error.
            if (Status == ConnectionBase.STATUS_TYPES.Connected)
            {
                byte[] msgTemp;
                // Header bytes 0-1 hold the length of the whole buffer, 2-5 the command and 6-7
                // the version; each goes in network (big-endian) byte order, and the CAN bytes
                // follow the header.
                byte[] msg = new byte[ServerCommands.TCP_SERVER_STD_DATA_TRANSFER_VALUE_LENGTH];
                //work out message
                msgTemp = System.BitConverter.GetBytes((System.UInt16)IPAddress.HostToNetworkOrder((short)msg.Length));
                msg[0] = msgTemp[0]; msg[1] = msgTemp[1];

                msgTemp = System.BitConverter.GetBytes((System.UInt32)IPAddress.HostToNetworkOrder(ServerCommands.TCP_SERVER_STD_DATA_TRANSFER_VALUE_COMMAND));
                msg[2] = msgTemp[0]; msg[3] = msgTemp[1]; msg[4] = msgTemp[2]; msg[5] = msgTemp[3];

                msgTemp = System.BitConverter.GetBytes((System.UInt16)IPAddress.HostToNetworkOrder((short)ServerCommands.TCP_SERVER_STD_DATA_TRANSFER_VALUE_VERSION)); //flags field
                msg[6] = msgTemp[0]; msg[7] = msgTemp[1];

                for (int i = 0; i < CAN_Packet.CAN_PKT_MAX_CAN_PACKET_STD_SIZE; i++)
                {
                    // The CAN bytes are placed right after the header, at offset
                    // TCP_SERVER_STD_DATA_TRANSFER_SIZE_HEADER.
                    msg[ServerCommands.TCP_SERVER_STD_DATA_TRANSFER_SIZE_HEADER + i] = txCAN_Packet.Data[i];
                }

                port.write(msg, msg.Length);
            }
        }

        /// <summary>
        /// Unlike the CAN_Packet overload, the raw buffer overloads write without checking the
        /// connection status.
        /// </summary>
        public void writeConnection(byte[] txBuffer)
        {
            port.write(txBuffer, txBuffer.Length);
        }

        public void writeConnection(byte[] txBuffer, int txLength)
        {
            port.write(txBuffer, txLength);
        }

        override public String ToString()
        {
            return (port.ToString());
        }
    }
}
