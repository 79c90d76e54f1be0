namespace DynoClientECU
{
    using System;

    /// <summary>
    /// Builds one outgoing CAN packet carrying a controller channel number, its value and a packet
    /// counter.
    /// </summary>
    class ECUPacket
    {
        // CAN packet data for sending generic ECU data encoded
        public const Byte NIBBLE_WIDTH                      = 4;    // Number of bits
        public const UInt16 BYTE_WIDTH                      = 8;    // Number of bits
        public const UInt16 MAX_8BIT_NUMBER                 = 256;  // Number of values in a byte

        public const Byte PC_ID                             = 0x00;
        public const Byte ECU_ID                            = 0x09;
        public const Byte ECU_DATA                          = 0xFA;

        //-----------------------------------------------------
        //  constructor and destructor
        //-----------------------------------------------------
        public ECUPacket()
        {
            this.packet     = new CAN_Packet();
            // ID packs ECU_ID into the high nibble and PC_ID into the low one: 0x09 * 16 + 0x00 =
            // 0x90.
            this.packet.ID   = (Byte)(ECU_ID * 16 + PC_ID);

            this.packet.CMD  = ECU_DATA;
        }

        //-----------------------------------------------------
        //  Take an ECU channel and some data, update the CAN
        //  packet.
        //-----------------------------------------------------
        public CAN_Packet packet;

        /// <summary>
        /// Channel and data must be in 0..65535; higher values make Convert.ToByte throw an
        /// OverflowException.
        /// </summary>
        public void fillPacket(int channel, int data)
        {
            // Convert the 16 Bit channel to 2 bytes
            packet.Payload_0 = Convert.ToByte(channel / MAX_8BIT_NUMBER);
            // High byte goes first: channel 300 gives Payload_0 = 1 and Payload_1 = 44.
            packet.Payload_1 = Convert.ToByte(channel % MAX_8BIT_NUMBER);

            // Convert the 16 Bit data to 2 bytes
            packet.Payload_2 = Convert.ToByte(data / MAX_8BIT_NUMBER);
            packet.Payload_3 = Convert.ToByte(data % MAX_8BIT_NUMBER);

            // Update the timestamps
            packet.TSH = Convert.ToByte(timeStamp / MAX_8BIT_NUMBER);
            packet.TSL = Convert.ToByte(timeStamp % MAX_8BIT_NUMBER);
            // Shared by all instances; it wraps from 65535 back to 0.
            timeStamp++;
        }

        static UInt16 timeStamp = 0;
    }
}
