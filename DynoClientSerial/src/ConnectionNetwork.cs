using System;
using System.Net;

namespace DynoClientSerial
{
    class ConnectionNetwork : ConnectionBase
    {
        public ConnectionNetwork(string serialNumber, ushort dynoType)
            : base()
        {
            port = new DriverNetwork(serialNumber, dynoType);
        }//End constructor

        //Public Functions
        public override void openConnection()
        {
            port.driverThread.ThreadStatus = ThreadControl.THREAD_STATUS.Start;
        }//End begin

        public override void closeConnection()
        {
            port.driverThread.ThreadStatus = ThreadControl.THREAD_STATUS.RequestToTerminated;
        }//End end

        public override void writeConnection(CAN_Packet txCAN_Packet)
        {
            if (this.Status == ConnectionBase.STATUS_TYPES.Connected)
            {
                Byte[] swappedBytes;

                Byte[] txBuffer = new Byte[ServerCommands.TCP_SERVER_STD_DATA_TRANSFER_VALUE_LENGTH];
                //Format: Length = 16 bits -> 2 bytes
                swappedBytes = BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)txBuffer.Length));
                txBuffer[0] = swappedBytes[0];
                txBuffer[1] = swappedBytes[1];

                //Format: Wrapper type = 32 bits -> S.R.OnlyType -> 4 bytes
                swappedBytes = BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder(ServerCommands.TCP_SERVER_STD_DATA_TRANSFER_VALUE_COMMAND));    //8 -> [S.R.OnlyType] = 0000 0000 0000 0000 0000 0000 0000 1000 (4 bytes)    
                txBuffer[2] = swappedBytes[0];
                txBuffer[3] = swappedBytes[1];
                txBuffer[4] = swappedBytes[2];
                txBuffer[5] = swappedBytes[3];

                //Format: Service ID = 16 bits -> 0x0 Oil Restriction -> 2 bytes
                swappedBytes = BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)ServerCommands.TCP_SERVER_STD_DATA_TRANSFER_VALUE_VERSION));
                txBuffer[6] = swappedBytes[0];
                txBuffer[7] = swappedBytes[1];

                //Format: can packet (8 bytes)
                for (int index = 0; index < CAN_Packet.CAN_PKT_MAX_CAN_PACKET_STD_SIZE; index++)
                {   //from 8 to 15
                    txBuffer[ServerCommands.TCP_SERVER_STD_DATA_TRANSFER_SIZE_HEADER + index] = txCAN_Packet.Data[index];
                }//End for

                port.write(txBuffer, txBuffer.Length);

                //Calculate transmit timestamps
                if (txCAN_Packet.CMD != 0xFF)
                {
                    DynoClientSerial.DEBUG_Serial_Timestamp_OUT = (txCAN_Packet.TSH * 256) + txCAN_Packet.TSL;
                }//End if
            }//End if connected
        }//End writeConnection

        //Public Functions - with overloading capability (to use the same function name)
        //Send String command 20.03.2010 - added for control
        public void writeConnection(Byte[] txBuffer)
        {
            port.write(txBuffer, txBuffer.Length);
        }//End writeConnection
        //Send String command 20.03.2010 - added for control ***CMD_PKT_RESTART***
        public void writeConnection(Byte[] txBuffer, int txLength)
        {
            port.write(txBuffer, txLength);
        }//End writeConnection


        public override string ToString()
        {
            return (port.ToString());
        }//End ToString
    }//End Class ConnectionNetwork
}//End Namespace
