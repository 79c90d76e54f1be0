/*
 * Keeps a byte buffer of ECU data: an 8-byte header followed by one 8-byte slot for each channel
 * from 1 up to the channel maximum. initEthBuffer sizes the buffer and writes the header, and
 * writeEthBuff fills one channel's slot from a CAN packet.
 */
namespace DynoClientECU
{
    using System;
    using System.IO.Ports;
    using System.Net;

    internal class HaltechData
    {
        public const UInt16 CHANNEL_MIN = 1;
        public const UInt16 CHANNEL_HALTECH_MAX = 13;

        public const Byte ECU_TYPE_HALTECH_V1 = 0x01;

        protected UInt16 channelNoMin;
        protected UInt16 channelNoMax;

        public Byte ecuType; // device type sent from the HMI, allows us to have different setups

        public Byte[] ethBuffer;

        //-------------------------------------------------
        //  constructor and destructor
        //-------------------------------------------------
        public HaltechData()
        {
            this.channelNoMin = CHANNEL_MIN;
            this.channelNoMax = CHANNEL_HALTECH_MAX;

            this.ecuType = ECU_TYPE_HALTECH_V1;

            initEthBuffer();
        }


        public void initEthBuffer()
        {
            // get the total number of bytes
            int bytesHeader = 8;
            // Each channel gets 8 bytes, so with 13 Haltech channels the buffer is 8 + 104 = 112
            // bytes.
            int bytesCANpacket = channelNoMax * 8;
            ethBuffer = new Byte[bytesHeader + bytesCANpacket];

            // header information 
            Byte[] temp = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16)ethBuffer.Length));
            ethBuffer[0] = temp[0];
            ethBuffer[1] = temp[1];

            temp = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int32)bytesHeader));
            ethBuffer[2] = temp[0];
            ethBuffer[3] = temp[1];
            ethBuffer[4] = temp[2];
            ethBuffer[5] = temp[3];

            temp = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16)0));
            ethBuffer[6] = temp[0];
            ethBuffer[7] = temp[1];
        }

        //-------------------------------------------------
        //  Recieved new CAN ID from ECU
        //
        //-------------------------------------------------
        public void writeEthBuff(CAN_Packet txCAN_Packet, UInt16 ecuChannel)
        {
            // Channels outside the min and max are dropped without error, and that includes
            // channel 0.
            if (ecuChannel < channelNoMin || ecuChannel > channelNoMax)
                return;

            // Channel numbers start at 1, so channel 3 has index 2 and fills ethBuffer[24] to
            // ethBuffer[31].
            UInt16 index = (UInt16)(ecuChannel - 1);

            for (int i = 0; i < 8; i++)
            {
                UInt16 indx = (UInt16)(index * 8 + i);
                ethBuffer[8 + indx] = txCAN_Packet.Data[i];
            }
        }

        //-------------------------------------------------
        // properties
        //-------------------------------------------------
        public UInt16 chNoMin { get { return channelNoMin; } set { channelNoMin = value; } }
        /// <summary>
        /// Changing the range does not resize ethBuffer, so call initEthBuffer again after raising
        /// chNoMax.
        /// </summary>
        public UInt16 chNoMax { get { return channelNoMax; } set { channelNoMax = value; } }
    }
}
