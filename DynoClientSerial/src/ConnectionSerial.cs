/*
 * Wraps a serial driver as a connection: opening and closing only change the driver thread's
 * requested state, each written CAN packet is framed into a 14-byte message ending in a checksum,
 * and the serial-only calls cast port back to DriverSerial.
 */
using System;

namespace DynoClientSerial
{
    class ConnectionSerial : ConnectionBase
    {
        public ConnectionSerial()
            : base()
        {
            port = new DriverSerial();
        }//End constructor

        //Public Functions
        public override void openConnection()
        {
            // Sets the driver thread's requested state rather than opening the port here;
            // driverThread starts as null in DriverBase, so the driver must create it before this
            // is called.
            port.driverThread.ThreadStatus = ThreadControl.THREAD_STATUS.Start;
        }//End begin

        public override void closeConnection()
        {
            port.driverThread.ThreadStatus = ThreadControl.THREAD_STATUS.RequestToTerminated;
        }//End end

        public override void writeConnection(CAN_Packet txCAN_Packet)
        {
            // When the port is not connected, the packet is dropped with no error or return value.
            if (this.Status == ConnectionBase.STATUS_TYPES.Connected)
            {
                Byte[] txBuffer = new Byte[(2 + 4 + 8)];
                int txBufferLength = 0;
                int checksum = 0;

                txBuffer[0] = 0x37;
                txBuffer[1] = 0x55;
                txBuffer[2] = 0xA0;
                txBuffer[3] = (1 + 8);              //1 Packet Type, 8 CAN Packet
                txBuffer[4] = 1;                    //Packet Type 1 = CAN Packet
                txBuffer[5] = txCAN_Packet.ID;
                txBuffer[6] = txCAN_Packet.CMD;
                txBuffer[7] = txCAN_Packet.Payload_0;
                txBuffer[8] = txCAN_Packet.Payload_1;
                txBuffer[9] = txCAN_Packet.Payload_2;
                txBuffer[10] = txCAN_Packet.Payload_3;
                txBuffer[11] = txCAN_Packet.TSL;
                txBuffer[12] = txCAN_Packet.TSH;
                txBufferLength = 13;

                for (int index = 0; index < txBufferLength; index++)
                {
                    // Keeps a running byte-sized sum of the header and body; for example, if the
                    // 13 bytes add up to 0x1234, the mask leaves 0x34.
                    checksum = (checksum + txBuffer[index]) & 0xFF;
                }//End for

                // Makes all 14 bytes sum to 0xFF modulo 256; with a running sum of 0x34 this byte
                // becomes 0xCB.
                txBuffer[13] = (byte)(0xFF - checksum);

                port.write(txBuffer, (13 + 1));
            }//End if
        }//End writeConnection

        public override string ToString()
        {
            return (port.ToString());
        }//End ToString

        //Serial Port Specific Functions
        public ushort getDynoType()
        {
            // The cast holds because the constructor always assigns a DriverSerial to port.
            return (((DriverSerial)port).getDynoType());
        }//End getDynoType

        public int getPktsWaiting()
        {
            return (((DriverSerial)port).getPktsWaiting());
        }//End getPktsWaiting

        public void setSerialNumber(string serialNumber)
        {
            ((DriverSerial)port).setSerialNumber(serialNumber);
        }//End setSerialNumber

        public void setDynoType(ushort dynoType)
        {
            ((DriverSerial)port).setDynoType(dynoType);
        }//End setDynoType
    }//End Class ConnectionSerial
}//End Namespace
