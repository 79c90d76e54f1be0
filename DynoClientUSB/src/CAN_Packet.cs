/*
 * Holds one 8-byte CAN frame and converts it to and from two byte-stream formats. getWrappedPacket
 * builds an outgoing sync-framed, checksummed frame. checkForUSBPacket takes one received byte per
 * call and fills the caller's packet when a frame of that same shape arrives with a valid
 * checksum. checkForNetworkPacket collects a length-prefixed network message a byte at a time,
 * sends non-wrapper messages to ServerCommands.checkForServerCommand and extracts a wrapped CAN
 * frame. Each parser keeps its state in separate static fields, so each stream needs a single
 * caller feeding bytes in order.
 */
using System;
using System.Net;

namespace DynoClientUSB
{
    class CAN_Packet
    {
        //Consts
        public const int CAN_PKT_MAX_CAN_PACKET_STD_SIZE = 8;

        //Checkers
        private enum CAN_PKT_CHECKER_STATES
        {
            SYNC_CHAR1,
            SYNC_CHAR2,
            SYNC_CHAR3,
            PACKET_LENGTH,
            PACKET_PAYLOAD,

            WAITING_LENGTH_MSB,
            WAITING_LENGTH_LSB,
            GETTING_DATA
        }//End enum
        static private CAN_PKT_CHECKER_STATES CAN_PKT_USB_State = CAN_PKT_CHECKER_STATES.SYNC_CHAR1;
        /// <summary>
        /// 260 bytes fits the largest frame: 3 sync bytes, a length byte of up to 255, that many
        /// bytes, and the checksum byte.
        /// </summary>
        static private byte[] CAN_PKT_USBData = new byte[260];
        static private int CAN_PKT_USBDataIndex = 0;
        static private int CAN_PKT_PayloadLength = 0;
        /// <summary>
        /// Running modulo-256 sum of every byte since the last accepted first sync byte, checksum
        /// included. A valid frame totals 0xFF.
        /// </summary>
        static private int CAN_PKT_Checksum = 0;
        private const byte CAN_PKT_SYNC_CHAR1 = 0x37;
        private const byte CAN_PKT_SYNC_CHAR2 = 0x55;
        private const byte CAN_PKT_SYNC_CHAR3 = 0xA0;
        public enum CAN_PKT_CHECKER_STATUS
        {
            CAN_PACKET_FOUND,   //received packet was a CAN packet
            CAN_PACKET_NOT_FOUND,   //received packet was not CAN packet
            ERROR_DETECTED_RECONNECT_REQUIRED   //lost sync and the length is incorrect.. this is the network version
        }//End enum

        /// <summary>
        /// The network parser's state is separate from the USB parser's, so each stream keeps its
        /// own progress between calls.
        /// </summary>
        static private CAN_PKT_CHECKER_STATES CAN_PKT_NETWORK_State = CAN_PKT_CHECKER_STATES.WAITING_LENGTH_MSB;
        static private int CAN_PKT_Network_DataIndex = 0;
        static private int CAN_PKT_Network_DataLength = 0;
        static private byte[] CAN_PKT_Network_Data;

        //Public Variables
        public byte[] Data;

        /// <summary>
        /// ID through TSH map onto Data[0] to Data[7], so setting one writes straight into the
        /// array.
        /// </summary>
        public byte ID
        {
            get
            {
                return Data[0];
            }//End get

            set
            {
                Data[0] = value;
            }//End set
        }//End byte

        public byte CMD
        {
            get
            {
                return Data[1];
            }//End get

            set
            {
                Data[1] = value;
            }//End set
        }//End byte

        public byte Payload_0
        {
            get
            {
                return Data[2];
            }//End get

            set
            {
                Data[2] = value;
            }//End set
        }//End byte

        public byte Payload_1
        {
            get
            {
                return Data[3];
            }//End get

            set
            {
                Data[3] = value;
            }//End set
        }//End byte

        public byte Payload_2
        {
            get
            {
                return Data[4];
            }//End get

            set
            {
                Data[4] = value;
            }//End set
        }//End byte

        public byte Payload_3
        {
            get
            {
                return Data[5];
            }//End get

            set
            {
                Data[5] = value;
            }//End set
        }//End byte

        public byte TSL
        {
            get
            {
                return Data[6];
            }//End get

            set
            {
                Data[6] = value;
            }//End set
        }//End byte

        public byte TSH
        {
            get
            {
                return Data[7];
            }//End get

            set
            {
                Data[7] = value;
            }//End set
        }//End byte

        public CAN_Packet()
        {
            Data = new byte[CAN_PKT_MAX_CAN_PACKET_STD_SIZE];
        }//End Constructor

        public CAN_Packet(CAN_Packet source)
        {
            //Copy constructor
            Data = new byte[CAN_PKT_MAX_CAN_PACKET_STD_SIZE];
            // The copy owns a separate 8-byte array, and a source with longer Data makes CopyTo
            // throw.
            source.Data.CopyTo(Data, 0);
        }//End Constructor

        public byte[] getWrappedPacket()
        {
            //Format: sync 37 55 A0, length 9 (1 packet type + 8 CAN bytes), type 1 = CAN packet, the CAN packet, checksum
            byte[] txBuffer = new byte[5 + CAN_PKT_MAX_CAN_PACKET_STD_SIZE + 1];
            int checksum = 0;

            txBuffer[0] = CAN_PKT_SYNC_CHAR1;
            txBuffer[1] = CAN_PKT_SYNC_CHAR2;
            txBuffer[2] = CAN_PKT_SYNC_CHAR3;
            txBuffer[3] = (1 + CAN_PKT_MAX_CAN_PACKET_STD_SIZE);
            txBuffer[4] = 1;
            Data.CopyTo(txBuffer, 5);

            // Sums bytes 0 through 12 modulo 256, leaving out the checksum slot.
            for (int index = 0; index < txBuffer.Length - 1; index++)
            {
                checksum = (checksum + txBuffer[index]) & 0xFF;
            }//End for

            // The checksum makes all 14 bytes sum to 0xFF, which is exactly what checkForUSBPacket
            // tests. For example, a sum of 0x40 gives 0xBF.
            txBuffer[txBuffer.Length - 1] = (byte)(0xFF - checksum);
            return txBuffer;
        }//End getWrappedPacket

        /// <summary>
        /// Returns CAN_PACKET_FOUND only on the byte that completes a valid type 1 frame of length
        /// 9. Rx_Packet must hold an 8-byte Data array, which is overwritten in place. This method
        /// never returns the error status; faults only reset the parser and add to the USB error
        /// counter.
        /// </summary>
        public static CAN_PKT_CHECKER_STATUS checkForUSBPacket(ref CAN_Packet Rx_Packet, byte Rx_Byte)
        {
            CAN_PKT_CHECKER_STATUS returnValue = CAN_PKT_CHECKER_STATUS.CAN_PACKET_NOT_FOUND;
            bool Error_Detected = false;

            // Each byte is summed and stored before the state is examined, so the later states
            // need no bookkeeping of their own.
            CAN_PKT_Checksum = (CAN_PKT_Checksum + Rx_Byte) & 0xFF;

            // Bytes rejected in SYNC_CHAR1 still advance the index, so without this wrap a long
            // run of them would pass the end of the buffer.
            if (CAN_PKT_USBDataIndex >= CAN_PKT_USBData.Length)
                CAN_PKT_USBDataIndex = 0;

            CAN_PKT_USBData[CAN_PKT_USBDataIndex] = Rx_Byte;
            CAN_PKT_USBDataIndex += 1;

            switch (CAN_PKT_USB_State)
            {
                case CAN_PKT_CHECKER_STATES.SYNC_CHAR1:
                    {
                        if (Rx_Byte == CAN_PKT_SYNC_CHAR1)
                        {
                            // A first sync byte restarts both the running sum and the buffer. Only
                            // indices 4 to 12 are read later, so slot 0 is not rewritten.
                            CAN_PKT_Checksum = CAN_PKT_SYNC_CHAR1;
                            CAN_PKT_USBDataIndex = 1;
                            CAN_PKT_USB_State = CAN_PKT_CHECKER_STATES.SYNC_CHAR2;
                        }//End if
                        else
                            Error_Detected = true;
                        break;
                    }//End case

                case CAN_PKT_CHECKER_STATES.SYNC_CHAR2:
                    {
                        // A mismatch consumes this byte, and scanning for a first sync byte
                        // resumes with the next one.
                        if (Rx_Byte == CAN_PKT_SYNC_CHAR2)
                            CAN_PKT_USB_State = CAN_PKT_CHECKER_STATES.SYNC_CHAR3;
                        else
                            Error_Detected = true;
                        break;
                    }//End case

                case CAN_PKT_CHECKER_STATES.SYNC_CHAR3:
                    {
                        if (Rx_Byte == CAN_PKT_SYNC_CHAR3)
                            CAN_PKT_USB_State = CAN_PKT_CHECKER_STATES.PACKET_LENGTH;
                        else
                            Error_Detected = true;
                        break;
                    }//End case

                case CAN_PKT_CHECKER_STATES.PACKET_LENGTH:
                    {
                        // The length counts the type byte and the data, but not the sync, length
                        // or checksum bytes.
                        CAN_PKT_PayloadLength = Rx_Byte;
                        CAN_PKT_USB_State = CAN_PKT_CHECKER_STATES.PACKET_PAYLOAD;
                        break;
                    }//End case

                case CAN_PKT_CHECKER_STATES.PACKET_PAYLOAD:
                    {
                        // For example, length 9 completes at index 14, with the type at 4, data at
                        // 5 to 12 and the checksum at 13.
                        if ((CAN_PKT_USBDataIndex - 5) == CAN_PKT_PayloadLength) //Have we got all the bytes?
                        {
                            //TYPE 1 = CAN Packet which is 8 bytes long, and the checksum valid
                            if (CAN_PKT_USBData[4] == 1 && CAN_PKT_PayloadLength == 9 && CAN_PKT_Checksum == 0xFF)
                            {
                                // A frame with any other type, a length other than 9, or a bad
                                // checksum is counted as an error below instead.
                                for (int index = 0; index < CAN_PKT_MAX_CAN_PACKET_STD_SIZE; ++index)
                                {
                                    Rx_Packet.Data[index] = CAN_PKT_USBData[(5 + index)];
                                }//End for

                                returnValue = CAN_PKT_CHECKER_STATUS.CAN_PACKET_FOUND;
                                CAN_PKT_USB_State = CAN_PKT_CHECKER_STATES.SYNC_CHAR1;
                            }//End if
                            else
                                Error_Detected = true;
                        }//End if got all the bytes
                        break;
                    }//End case
            }//End switch CAN_PKT_USB_State

            // Every fault lands here: the parser goes back to SYNC_CHAR1, and the shared USB error
            // counter goes up by one.
            if (Error_Detected)
            {
                CAN_PKT_USB_State = CAN_PKT_CHECKER_STATES.SYNC_CHAR1;
                DynoClientUSB.DEBUG_USBErrors++;
            }//End if Error detected

            return returnValue;
        }//End checkForUSBPacket

        /// <summary>
        /// Same byte-at-a-time network parser as the other files, except the wrapper type and
        /// length are compared with the literals 8 and 16.
        /// </summary>
        public static CAN_PKT_CHECKER_STATUS checkForNetworkPacket(ref CAN_Packet Rx_Packet, byte Rx_Byte)
        {
            CAN_PKT_CHECKER_STATUS returnValue = CAN_PKT_CHECKER_STATUS.CAN_PACKET_NOT_FOUND;

            switch (CAN_PKT_NETWORK_State)
            {
                case CAN_PKT_CHECKER_STATES.WAITING_LENGTH_MSB:
                    CAN_PKT_Network_DataLength = Rx_Byte;
                    CAN_PKT_NETWORK_State = CAN_PKT_CHECKER_STATES.WAITING_LENGTH_LSB;
                    break;
                case CAN_PKT_CHECKER_STATES.WAITING_LENGTH_LSB:
                    // Two-byte length, most significant first, which counts the length bytes
                    // themselves. For example, 0x00 then 0x10 gives 16.
                    CAN_PKT_Network_DataLength = (CAN_PKT_Network_DataLength << 8) + Rx_Byte;
                    // Eight bytes is the least that keeps the reads at offsets 2 to 5 and 6 to 7
                    // inside the array.
                    if (CAN_PKT_Network_DataLength >= 8)    //at least the length, command and version fields
                    {
                        CAN_PKT_Network_Data = new byte[CAN_PKT_Network_DataLength];

                        // The length bytes are stored back at indices 0 and 1, so buffer offsets
                        // match the message as sent.
                        CAN_PKT_Network_Data[0] = (byte)(CAN_PKT_Network_DataLength >> 8);
                        CAN_PKT_Network_Data[1] = (Rx_Byte);

                        CAN_PKT_Network_DataIndex = 2;
                        CAN_PKT_NETWORK_State = CAN_PKT_CHECKER_STATES.GETTING_DATA;
                    }//End if
                    else
                    {    //The packet is shorter than its own header.... this is wrong!
                        CAN_PKT_NETWORK_State = CAN_PKT_CHECKER_STATES.WAITING_LENGTH_MSB;
                        returnValue = CAN_PKT_CHECKER_STATUS.ERROR_DETECTED_RECONNECT_REQUIRED;    //a length short of the header cannot be resynchronised
                    }//End else

                    break;
                case CAN_PKT_CHECKER_STATES.GETTING_DATA:
                    {
                        CAN_PKT_Network_Data[CAN_PKT_Network_DataIndex++] = Rx_Byte;

                        if (CAN_PKT_Network_DataIndex == CAN_PKT_Network_DataLength)    //We've got the whole packet now!
                        {
                            returnValue = CAN_PKT_CHECKER_STATUS.ERROR_DETECTED_RECONNECT_REQUIRED;    //a wrapper that is not a 16 byte service 0 CAN packet
                            // Reads bytes 2 to 5 as a big-endian value, because NetworkToHostOrder
                            // undoes BitConverter's host byte order.
                            int headerField = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(CAN_PKT_Network_Data, 2));
                            int index;

                            if (headerField != 8)    // 8 >> ReplyOnly Wrapper Type
                            {
                                // Any header other than 8 sends the whole buffer, length bytes
                                // included, to the server-command handler.
                                ServerCommands.checkForServerCommand(CAN_PKT_Network_Data);
                                returnValue = CAN_PKT_CHECKER_STATUS.CAN_PACKET_NOT_FOUND;    //a server command is no framing fault
                            }//End if
                            else
                            {   //It is a ReplyOnly Wrapper

                                // Only a 16-byte wrapper can carry a CAN frame. Other lengths keep
                                // the error status set above.
                                if (CAN_PKT_Network_DataIndex == 16)
                                {
                                    ushort Service_ID = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(CAN_PKT_Network_Data, 6));
                                    //Check its a oil control service packet (0)
                                    if (Service_ID == 0)
                                    {   //The spec requires the remaining 8 bytes to be a CAN packet
                                        for (index = 0; index < CAN_PKT_MAX_CAN_PACKET_STD_SIZE; ++index)
                                        {
                                            // The 8 CAN bytes are copied from the offset given by
                                            // TCP_SERVER_MSG_POSITION_MESSAGE.
                                            Rx_Packet.Data[index] = CAN_PKT_Network_Data[(ServerCommands.TCP_SERVER_MSG_POSITION_MESSAGE + index)];
                                        }//End for

                                        returnValue = CAN_PKT_CHECKER_STATUS.CAN_PACKET_FOUND;
                                    }//End if
                                }//End if length is 16
                            }//End else it is wrapper

                            // The state resets only after a full message, so the next byte is
                            // always read as a new length high byte.
                            CAN_PKT_NETWORK_State = CAN_PKT_CHECKER_STATES.WAITING_LENGTH_MSB;
                        }//End if
                        break;

                    }//End Case
            }//end case

            return returnValue;
        }//End checkForNetworkPacket
    }//End Class CAN_Packet
}//End Namespace
