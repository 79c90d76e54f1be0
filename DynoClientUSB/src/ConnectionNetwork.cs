/*
 * Network connection that wraps a DriverNetwork built from a serial number and starts or stops it
 * by setting its driver thread status. Before writing, it frames each CAN packet as a 16-byte
 * message with a big-endian header.
 */
using System;
using System.Text;
using System.Net;

namespace DynoClientUSB
{
    class ConnectionNetwork : ConnectionBase
    {
        public ConnectionNetwork(string serialNumber)
            : base()
        {
            port = new DriverNetwork(serialNumber);
        }

        public override void openConnection()
        {
            port.driverThread.ThreadStatus = ThreadControl.THREAD_STATUS.Start;
        }

        public override void closeConnection()
        {
            port.driverThread.ThreadStatus = ThreadControl.THREAD_STATUS.RequestToTerminated;
        }

        public override void writeConnection(CAN_Packet txCAN_Packet)
        {
            // Packets written while the driver is not Connected are dropped without any notice.
            if (Status == ConnectionBase.STATUS_TYPES.Connected)
            {
                byte[] netBytes;
                byte[] buffer = new byte[16];

                // Bytes 0-1 hold the total length, 16. HostToNetworkOrder makes the value
                // big-endian and BitConverter returns its bytes in host order, so the pair is 00
                // 10 on any host.
                netBytes = BitConverter.GetBytes((UInt16)IPAddress.HostToNetworkOrder((Int16)(buffer.Length)));
                buffer[0] = netBytes[0];
                buffer[1] = netBytes[1];

                // Bytes 2-5 hold the command, 8 (the data wrapper), as a big-endian 32-bit value,
                // giving 00 00 00 08.
                netBytes = BitConverter.GetBytes((UInt32)IPAddress.HostToNetworkOrder(8));
                buffer[2] = netBytes[0];
                buffer[3] = netBytes[1];
                buffer[4] = netBytes[2];
                buffer[5] = netBytes[3];

                netBytes = BitConverter.GetBytes((UInt16)IPAddress.HostToNetworkOrder((Int16)0));
                buffer[6] = netBytes[0];
                buffer[7] = netBytes[1];

                // The CAN data starts at the server message offset, so that offset plus the
                // standard packet size must fit within the 16-byte buffer.
                for (int i = 0; i < CAN_Packet.CAN_PKT_MAX_CAN_PACKET_STD_SIZE; i++)
                    buffer[ServerCommands.TCP_SERVER_MSG_POSITION_MESSAGE + i] = txCAN_Packet.Data[i];
                
                port.write(buffer, buffer.Length);
            }
        }

        /// <summary>
        /// The raw-byte overloads skip the Connected check and pass the bytes straight to the
        /// driver.
        /// </summary>
        public void writeConnection(byte[] txBuffer)
        {
            port.write(txBuffer, txBuffer.Length);
        }

        public void writeConnection(byte[] txBuffer, int txLength)
        {
            port.write(txBuffer, txLength);
        }

        public override string ToString()
        {
            return port.ToString();
        }
    }
}
