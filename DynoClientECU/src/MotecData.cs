/*
 * Reuses the Haltech buffer layout with 87 channels and type 0x02, giving a buffer of 8 + 87 * 8 =
 * 704 bytes.
 */
namespace DynoClientECU
{
    using System;
    using System.IO.Ports;

    internal class MotecData : HaltechData
    {
        public const UInt16 CHANNEL_MOTEC_MAX = 87;
        public const Byte ECU_TYPE_MOTEC_V1 = 0x02;

        public MotecData()
        {
            this.channelNoMin = CHANNEL_MIN;
            this.channelNoMax = CHANNEL_MOTEC_MAX;

            this.ecuType = ECU_TYPE_MOTEC_V1;

            initEthBuffer();
        }
    }
}
