/*
 * Holds one 8-byte CAN frame and decodes two incoming byte streams into such frames.
 * checkForSerialPackets takes one byte per call from a sync-framed, checksummed serial stream and
 * acts on the byte that completes a frame. Depending on the frame type, it appends decoded
 * CAN_Packet objects to the caller's list, stores a group map, records a serial number or dyno
 * type, or reports a missing group map. Maps sent in type 2 frames are kept in a static 256-slot
 * list, so later type 3 frames can be expanded into one packet per value. checkForNetworkPacket
 * parses a length-prefixed network stream with its own separate static state.
 */
using System;
using System.Collections;
using System.Net;

namespace DynoClientSerial
{
    class CAN_Packet
    {
        //Consts
        public const int CAN_PKT_MAX_CAN_PACKET_STD_SIZE = 8;
        /// <summary>
        /// There is one slot for each possible group number byte, so any group number indexes the
        /// list without a range check.
        /// </summary>
        private const int ID_LIST_SIZE = 256;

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
        static private CAN_PKT_CHECKER_STATES CAN_PKT_Serial_State = CAN_PKT_CHECKER_STATES.SYNC_CHAR1;
        /// <summary>
        /// 260 bytes fits the largest frame: 3 sync bytes, a length byte of up to 255, that many
        /// bytes, and the checksum byte (3 + 1 + 255 + 1 = 260).
        /// </summary>
        static private byte[] CAN_PKT_SerialData = new byte[260];
        static private int CAN_PKT_SerialDataIndex = 0;
        static private int CAN_PKT_PayloadLength = 0;
        /// <summary>
        /// Running modulo-256 sum of every byte since the last accepted first sync byte, checksum
        /// byte included. A frame is valid when the sum reaches exactly 0xFF.
        /// </summary>
        static private int CAN_PKT_Checksum = 0;
        private const byte CAN_PKT_SYNC_CHAR1 = 0x37;
        private const byte CAN_PKT_SYNC_CHAR2 = 0x55;
        private const byte CAN_PKT_SYNC_CHAR3 = 0xA0;
        public enum CAN_PKT_CHECKER_STATUS
        {
            CAN_PACKETS_FOUND,      //received serial packets were a CAN packet, there might be more waiting for the next call
            CAN_PACKETS_NOT_FOUND,  //received serial packets were not CAN packets, there might be more waiting for the next call

            CAN_PACKET_FOUND,   //received network packet was a CAN packet
            CAN_PACKET_NOT_FOUND,   //received network packet was not CAN packet

            REQUEST_NEW_GROUP,  //type 3 packet has been used, so new data is required
            ERROR_DETECTED_RECONNECT_REQUIRED   //not sure what to do here... lost sync and the length is incorrect.. this is the network version
        }//End enum

        /// <summary>
        /// Entry n stays null until a type 2 frame for group n arrives. It then holds that group's
        /// map bytes as (ID, Payload_0) pairs. Later maps replace it, and nothing here sets it back
        /// to null.
        /// </summary>
        private static ArrayList groupList = null; //This variable is used to store the message ID groups
        

        /// <summary>
        /// The network parser keeps its own state apart from the serial one, so both streams can be
        /// parsed in one process, each fed by a single caller.
        /// </summary>
        static private CAN_PKT_CHECKER_STATES CAN_PKT_NETWORK_State = CAN_PKT_CHECKER_STATES.WAITING_LENGTH_MSB;
        static private int CAN_PKT_Network_DataIndex = 0;
        static private int CAN_PKT_Network_DataLength = 0;
        static private byte[] CAN_PKT_Network_Data;

        //Public Variables
        public byte[] Data;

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

        public byte CRCL
        {
            get
            {
                return Data[8];
            }//End get

            set
            {
                Data[8] = value;
            }//End set
        }//End byte

        public byte CRCH
        {
            get
            {
                return Data[9];
            }//End get

            set
            {
                Data[9] = value;
            }//End set
        }//End byte

        /// <summary>
        /// Data gets 8 bytes, which covers ID through TSH.
        /// </summary>
        public CAN_Packet()
        {
            Data = new byte[CAN_PKT_MAX_CAN_PACKET_STD_SIZE];
        }//End Constructor

        public CAN_Packet(CAN_Packet source)
        {
            //Copy constructor
            Data = new byte[CAN_PKT_MAX_CAN_PACKET_STD_SIZE];
            // The copy owns a separate array, so changing one packet later does not affect the
            // other.
            source.Data.CopyTo(Data, 0);
        }//End Constructor

        /// <summary>
        /// Appends to Rx_Packets only on the byte that completes a valid frame, and never clears
        /// the list, so emptying it is the caller's job. Items may be CAN_Packet objects or, after
        /// REQUEST_NEW_GROUP, a boxed byte group number, so the caller must check each item's type.
        /// Rx_Packets must not be null.
        /// </summary>
        public static CAN_PKT_CHECKER_STATUS checkForSerialPackets(ref ArrayList Rx_Packets, byte Rx_Byte)
        {
            CAN_PKT_CHECKER_STATUS returnValue = CAN_PKT_CHECKER_STATUS.CAN_PACKETS_NOT_FOUND;
            bool Error_Detected = false;
            int index;

            if (groupList == null) //Initialze group list 0->255
            {
                groupList = new ArrayList(ID_LIST_SIZE);
                for (index = 0; index < ID_LIST_SIZE; index++)
                    groupList.Add(null);           //Avoid error checking to save time in GroupList
            }//End if

            // Each byte is summed and stored before the state is examined, so the length and
            // payload states need no bookkeeping of their own.
            CAN_PKT_Checksum = (CAN_PKT_Checksum + Rx_Byte) & 0xFF;

            // Bytes rejected in SYNC_CHAR1 still advance the index, so a long run of them would
            // otherwise walk past the buffer. A complete frame never needs this wrap, because
            // length 255 finishes exactly at index 260.
            if (CAN_PKT_SerialDataIndex >= CAN_PKT_SerialData.Length)
                CAN_PKT_SerialDataIndex = 0;

            CAN_PKT_SerialData[CAN_PKT_SerialDataIndex] = Rx_Byte;
            CAN_PKT_SerialDataIndex += 1;

            switch (CAN_PKT_Serial_State)
            {
                case CAN_PKT_CHECKER_STATES.SYNC_CHAR1:
                    {
                        if (Rx_Byte == CAN_PKT_SYNC_CHAR1)
                        {
                            // A first sync byte restarts both the running sum and the buffer,
                            // discarding anything received before it.
                            CAN_PKT_Checksum = CAN_PKT_SYNC_CHAR1;
                            CAN_PKT_SerialData[0] = CAN_PKT_SYNC_CHAR1;
                            CAN_PKT_SerialDataIndex = 1;
                            CAN_PKT_Serial_State = CAN_PKT_CHECKER_STATES.SYNC_CHAR2;
                        }//End if
                        else
                        {
                            // Each byte that is not a first sync byte, including stray bytes
                            // between frames, is counted as a serial error below.
                            Error_Detected = true;
                            DynoClientSerial.logger.TYPE_Debug("SYNC CHAR1 Error");
                        }//End else
                        break;
                    }//End case

                case CAN_PKT_CHECKER_STATES.SYNC_CHAR2:
                    {
                        if (Rx_Byte == CAN_PKT_SYNC_CHAR2)
                        {
                            CAN_PKT_Serial_State = CAN_PKT_CHECKER_STATES.SYNC_CHAR3;
                        }//End if
                        else
                        {
                            // The byte that broke the sequence is consumed here, and the search
                            // for a first sync byte starts with the next byte.
                            Error_Detected = true;
                            DynoClientSerial.logger.TYPE_Debug("SYNC CHAR2 Error");

                        }//End else

                        break;
                    }//End case

                case CAN_PKT_CHECKER_STATES.SYNC_CHAR3:
                    {
                        if (Rx_Byte == CAN_PKT_SYNC_CHAR3)
                        {
                            CAN_PKT_Serial_State = CAN_PKT_CHECKER_STATES.PACKET_LENGTH;
                        }//End if
                        else
                        {
                            Error_Detected = true;
                            DynoClientSerial.logger.TYPE_Debug("SYNC CHAR3 Error");
                        }//End else

                        break;
                    }//End case

                case CAN_PKT_CHECKER_STATES.PACKET_LENGTH:
                    {
                        // The length counts the type byte and the data after it, but not the sync,
                        // length or checksum bytes.
                        CAN_PKT_PayloadLength = Rx_Byte;
                        CAN_PKT_Serial_State = CAN_PKT_CHECKER_STATES.PACKET_PAYLOAD;
                        break;
                    }//End case

                case CAN_PKT_CHECKER_STATES.PACKET_PAYLOAD:
                    {
                        // The frame is complete once the index is 5 past the length, meaning the
                        // checksum byte has arrived. For example, length 9 completes at index 14,
                        // with the type at 4, data at 5 to 12 and the checksum at 13.
                        if ((CAN_PKT_SerialDataIndex - 5) == CAN_PKT_PayloadLength) //Have we got all the bytes?
                        {
                            // Because the checksum byte is part of the running sum, a correct
                            // frame totals exactly 0xFF here.
                            if (CAN_PKT_Checksum == 0xFF)   //Checksum valid
                            {
                                switch (CAN_PKT_SerialData[4])      //Packet Type  -- 1 = CAN, 2 = Group, 3 = Group Map
                                {
                                    case 1:     //TYPE 1 = CAN Packet which is 8 bytes long
                                        {
                                            // A type 1 frame of any other length is dropped with
                                            // no packet and no error count, and scanning restarts.
                                            if (CAN_PKT_PayloadLength == 9)
                                            {
                                                //Accept Packet
                                                CAN_Packet tempRxCAN_Packet = new CAN_Packet();

                                                for (index = 0; index < CAN_PKT_MAX_CAN_PACKET_STD_SIZE; ++index)
                                                {
                                                    // The CAN bytes start right after the type byte, at
                                                    // index 5.
                                                    tempRxCAN_Packet.Data[index] = CAN_PKT_SerialData[(5 + index)];
                                                }//End for

                                                Rx_Packets.Add(tempRxCAN_Packet);
                                                returnValue = CAN_PKT_CHECKER_STATUS.CAN_PACKETS_FOUND;
                                            }//End if

                                            CAN_PKT_Serial_State = CAN_PKT_CHECKER_STATES.SYNC_CHAR1;
                                            break;
                                        }//End case

                                    case 2: //CAN ID Map
                                        {
                                            byte[] tempBuffer;
                                            // The map bytes are everything after the type and
                                            // group bytes. For example, length 6 gives 4 map
                                            // bytes, copied from indices 6 to 9.
                                            int bufferLength = CAN_PKT_PayloadLength - 2;     //Format = msg isn't. serial_packet_type. group number. ID. 0x0F. 0xFE. 0x44. 0xFF - subtract isn't. serial_packet_type. group number
                                            byte groupNumber = CAN_PKT_SerialData[5];

                                            tempBuffer = new byte[bufferLength];

                                            for (index = 0; index < bufferLength; index++)
                                            {
                                                tempBuffer[index] = CAN_PKT_SerialData[(6 + index)];
                                            }//End for

                                            // A new map for a group replaces any earlier one, and
                                            // later type 3 frames use whichever map was stored
                                            // last.
                                            groupList[groupNumber] = tempBuffer;
                                            returnValue = CAN_PKT_CHECKER_STATUS.CAN_PACKET_NOT_FOUND;
                                            CAN_PKT_Serial_State = CAN_PKT_CHECKER_STATES.SYNC_CHAR1;
                                            break;
                                        }//End case

                                    case 3: //CAN Group Data
                                        {
                                            // The value bytes are the length minus the type,
                                            // group, TSL and TSH bytes. The values start at index
                                            // 8, two bytes each.
                                            int bufferLength = CAN_PKT_PayloadLength - 4;     //Format = msg isn't. serial_packet_type. group number. TSL TSH. 5 6 TSL TSH.... subtract isn't. serial_packet_type. group number
                                            byte groupNumber = CAN_PKT_SerialData[5];
                                            byte tempTSL = CAN_PKT_SerialData[6];
                                            byte tempTSH = CAN_PKT_SerialData[7];

                                            if (groupList[groupNumber] != null)    //Undefined groups stop here
                                            {
                                                // For example, map {0x10, 0x02, 0x11, 0x05} with
                                                // length 8 gives 4 value bytes and two packets: IDs
                                                // 0x10 and 0x11, with Payload_0 set to 0x02 and
                                                // 0x05. An odd count of value bytes drops the last
                                                // one, and the stored map needs at least one pair
                                                // per value.
                                                for (index = 0; index < (bufferLength / 2); index++)
                                                {
                                                    CAN_Packet tempRxCAN_Packet = new CAN_Packet();

                                                    tempRxCAN_Packet.ID = ((byte[])(groupList[groupNumber]))[index * 2];
                                                    // Every expanded packet gets CMD 0x0F and Payload_1
                                                    // = 0. Its two value bytes go to Payload_2 and
                                                    // Payload_3, and all packets from one frame share
                                                    // that frame's TSL and TSH.
                                                    tempRxCAN_Packet.CMD = 0x0F;
                                                    tempRxCAN_Packet.Payload_0 = ((byte[])(groupList[groupNumber]))[(index * 2) + 1];
                                                    tempRxCAN_Packet.Payload_1 = 0;
                                                    tempRxCAN_Packet.Payload_2 = CAN_PKT_SerialData[8 + (index * 2)];
                                                    tempRxCAN_Packet.Payload_3 = CAN_PKT_SerialData[8 + (index * 2) + 1];
                                                    tempRxCAN_Packet.TSL = tempTSL;
                                                    tempRxCAN_Packet.TSH = tempTSH;

                                                    Rx_Packets.Add(tempRxCAN_Packet);
                                                }//End for
                                                returnValue = CAN_PKT_CHECKER_STATUS.CAN_PACKETS_FOUND;
                                            }//End if
                                            else
                                            {
                                                // With REQUEST_NEW_GROUP, the caller finds the
                                                // unknown group number as the newest list item, and
                                                // no packets are added for this frame.
                                                Rx_Packets.Add(groupNumber);               //this is to handle the request for new messages
                                                returnValue = CAN_PKT_CHECKER_STATUS.REQUEST_NEW_GROUP;
                                            }//End else

                                            CAN_PKT_Serial_State = CAN_PKT_CHECKER_STATES.SYNC_CHAR1;
                                            break;
                                        }//End case

                                    case 6:     //TYPE 6 = Serial Number
                                        {
                                            // This is the data after the type byte and the 4-byte
                                            // info type. For example, length 13 gives 8.
                                            int dataLength = CAN_PKT_PayloadLength - 5;     //Find data length: 3 sync, 1 payload length, 1 packet type
                                            if (dataLength > 0)//Check data length
                                            {
                                                // Bytes 5 to 8 form the info type, least significant
                                                // first. For example, 01 00 00 00 is type 1.
                                                int Serial_Info_Type = CAN_PKT_SerialData[5]
                                                                  + (CAN_PKT_SerialData[6] * 256)
                                                                  + (CAN_PKT_SerialData[7] * 65536)
                                                                  + (CAN_PKT_SerialData[8] * 16777216);
                                                // Info types other than 0 and 1 are ignored without
                                                // an error.
                                                switch (Serial_Info_Type)
                                                {
                                                    case 0x00:
                                                        {
                                                            // Only exactly 8 ASCII characters, starting at index
                                                            // 9, are accepted. Other lengths are ignored.
                                                            if (dataLength == 8)
                                                            {   //Type (4 bytes) + 8 ascii char serial number
                                                                string newSerialNumber = System.Text.Encoding.ASCII.GetString(CAN_PKT_SerialData, 9, dataLength);
                                                                DynoClientSerial.setSerialConnectionSerialNumber(newSerialNumber);
                                                            }//end dataLength
                                                            break;
                                                        }//End case
                                                    case 0x01:
                                                        {
                                                            if (dataLength == 2)
                                                            {   //Type (4 bytes) + 2 byte dyno type field. -4 bytes above for type gives 2 bytes.
                                                                // The low byte comes first. For example, 0x34 then
                                                                // 0x12 gives 0x1234.
                                                                ushort newDynoType = (ushort)(CAN_PKT_SerialData[9] + (CAN_PKT_SerialData[10] << 8));
                                                                DynoClientSerial.setSerialConnectionDynoType(newDynoType);
                                                            }//end dataLength
                                                            break;
                                                        }//End Case
                                                }//end switch
                                            }

                                            // Type 6 frames never produce packets, so the caller
                                            // always sees a not-found status whatever was decoded.
                                            returnValue = CAN_PKT_CHECKER_STATUS.CAN_PACKET_NOT_FOUND;
                                            CAN_PKT_Serial_State = CAN_PKT_CHECKER_STATES.SYNC_CHAR1;
                                            break;
                                        }//End case

                                    default:
                                        {
                                            // An unknown type resets the parser and counts as an
                                            // error, even though its checksum was valid.
                                            Error_Detected = true;
                                            DynoClientSerial.logger.TYPE_Debug("UNKNOWN TYPE Error");
                                            break;
                                        }//End default
                                }//End switch Packet Type
                            }//End if checksum
                            else
                            {
                                Error_Detected = true;
                                DynoClientSerial.logger.TYPE_Debug("CHECKSUM Error");
                            }//End else
                        }//End if got all the bytes
                        break;
                    }//End case
            }//End switch CAN_PKT_Serial_State

            // Every error path ends here: the parser returns to SYNC_CHAR1, and the shared error
            // counter goes up by one.
            if (Error_Detected)
            {
                CAN_PKT_Serial_State = CAN_PKT_CHECKER_STATES.SYNC_CHAR1;
                DynoClientSerial.DEBUG_SerialErrors++;
            }//End if Error detected

            return returnValue;
        }//End checkForSerialPackets

        /// <summary>
        /// Takes one byte per call and returns CAN_PACKET_FOUND only on the byte that completes a
        /// wrapped service-0 message. Rx_Packet must already hold an 8-byte Data array, which is
        /// overwritten in place.
        /// </summary>
        public static CAN_PKT_CHECKER_STATUS checkForNetworkPacket(ref CAN_Packet Rx_Packet, byte Rx_Byte)
        {
            CAN_PKT_CHECKER_STATUS returnValue = CAN_PKT_CHECKER_STATUS.CAN_PACKET_NOT_FOUND;

            switch (CAN_PKT_NETWORK_State)
            {
                case CAN_PKT_CHECKER_STATES.WAITING_LENGTH_MSB:
                    // The first byte of a message is the high byte of a two-byte length that
                    // counts the length bytes themselves.
                    CAN_PKT_Network_DataLength = Rx_Byte;
                    CAN_PKT_NETWORK_State = CAN_PKT_CHECKER_STATES.WAITING_LENGTH_LSB;
                    break;
                case CAN_PKT_CHECKER_STATES.WAITING_LENGTH_LSB:
                    CAN_PKT_Network_DataLength = (CAN_PKT_Network_DataLength << 8) + Rx_Byte;
                    // Eight bytes is the least that keeps the reads at offsets 2 to 5 and 6 to 7
                    // inside the array. For example, 0x00 then 0x10 gives a 16-byte message.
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
                        returnValue = CAN_PKT_CHECKER_STATUS.ERROR_DETECTED_RECONNECT_REQUIRED;    //not sure what to do here....
                    }//End else

                    break;
                case CAN_PKT_CHECKER_STATES.GETTING_DATA:
                    {
                        CAN_PKT_Network_Data[CAN_PKT_Network_DataIndex++] = Rx_Byte;

                        // For length 16, this becomes true after 14 bytes in this state, which
                        // fill indices 2 through 15.
                        if (CAN_PKT_Network_DataIndex == CAN_PKT_Network_DataLength)    //We've got the whole packet now!
                        {
                            returnValue = CAN_PKT_CHECKER_STATUS.ERROR_DETECTED_RECONNECT_REQUIRED;    //not sure what to do here.... RE-SYNCH????
                            // Reads bytes 2 to 5 as a big-endian value, because NetworkToHostOrder
                            // undoes BitConverter's host byte order.
                            int headerField = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(CAN_PKT_Network_Data, 2));
                            int index;

                            if (headerField != ServerCommands.TCP_SERVER_STD_DATA_TRANSFER_VALUE_COMMAND)    // 8 >> ReplyOnly Wrapper Type
                            {
                                // Any other header sends the whole buffer, length bytes included,
                                // to the server-command handler.
                                ServerCommands.checkForServerCommand(CAN_PKT_Network_Data);
                                returnValue = CAN_PKT_CHECKER_STATUS.CAN_PACKET_NOT_FOUND;    //a server command is no framing fault
                            }//End if
                            else
                            {   //It is a ReplyOnly Wrapper

                                // A wrapper of any other length falls through with the error
                                // status set above.
                                if (CAN_PKT_Network_DataIndex == ServerCommands.TCP_SERVER_STD_DATA_TRANSFER_VALUE_LENGTH)
                                {
                                    // Bytes 6 and 7 hold the service ID, most significant first.
                                    // Any nonzero ID also keeps the error status.
                                    ushort Service_ID = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(CAN_PKT_Network_Data, 6));
                                    //Check its a oil control service packet (0)
                                    if (Service_ID == 0)
                                    {   //The spec requires the remaining 8 bytes to be a CAN packet
                                        for (index = 0; index < CAN_PKT_MAX_CAN_PACKET_STD_SIZE; ++index)
                                        {
                                            Rx_Packet.Data[index] = CAN_PKT_Network_Data[(ServerCommands.TCP_SERVER_STD_DATA_TRANSFER_SIZE_HEADER + index)];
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
