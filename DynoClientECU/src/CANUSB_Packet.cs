/*
 * Wraps one 18-byte CAN message record for the CANUSB path in a class. The record's eight payload
 * bytes can be read or written as one 64-bit value, four 16-bit words or eight single bytes. Each
 * property reads or writes the matching field of the embedded struct directly.
 */
using System;
using System.Runtime.InteropServices;

namespace DynoClientECU
{
    public class CANUSB_Packet
    {
        /// <summary>
        /// Explicit offsets with Pack = 1 fix the layout at 18 bytes: id at 0, timestamp at 4,
        /// flags at 8, len at 9, and eight payload bytes at 10 to 17.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        public struct CANMsgStruct
        {
            [FieldOffset(0)]
            public UInt32 id;

            [FieldOffset(4)]
            public UInt32 timestamp;

            [FieldOffset(8)]
            public byte flags;

            [FieldOffset(9)]
            public byte len;

            /// <summary>
            /// The 64-bit, 16-bit and 8-bit payload fields share the same bytes, so writing one
            /// view changes the others; on a little-endian host, Data = 0x0102 gives DataA8 = 0x02,
            /// DataB8 = 0x01 and DataA16 = 0x0102.
            /// </summary>
            [FieldOffset(10)]
            public UInt64 data64;

            [FieldOffset(10)]
            public UInt16 dataA16;

            [FieldOffset(12)]
            public UInt16 dataB16;

            [FieldOffset(14)]
            public UInt16 dataC16;

            [FieldOffset(16)]
            public UInt16 dataD16;

            [FieldOffset(10)]
            public byte dataA8;

            [FieldOffset(11)]
            public byte dataB8;

            [FieldOffset(12)]
            public byte dataC8;

            [FieldOffset(13)]
            public byte dataD8;

            [FieldOffset(14)]
            public byte dataE8;

            [FieldOffset(15)]
            public byte dataF8;

            [FieldOffset(16)]
            public byte dataG8;

            [FieldOffset(17)]
            public byte dataH8;
        };

        /// <summary>
        /// Msg is a public field, not a property, so expressions such as Msg.id = value change this
        /// instance's stored struct rather than a returned copy.
        /// </summary>
        public CANMsgStruct Msg;

        public UInt32 ID
        {
            get { return Msg.id; }
            set { Msg.id = value; }
        }

        public UInt32 TimeStamp
        {
            get { return Msg.timestamp; }
            set { Msg.timestamp = value; }
        }

        public byte Flags
        {
            get { return Msg.flags; }
            set { Msg.flags = value; }
        }

        /// <summary>
        /// The length byte is stored as given; nothing here checks it against the eight payload
        /// bytes or ties it to which data bytes are set.
        /// </summary>
        public byte Length
        {
            get { return Msg.len; }
            set { Msg.len = value; }
        }

        public UInt64 Data
        {
            get { return Msg.data64; }
            set { Msg.data64 = value; }
        }

        public byte DataA8
        {
            get { return Msg.dataA8; }
            set { Msg.dataA8 = value; }
        }

        public byte DataB8
        {
            get { return Msg.dataB8; }
            set { Msg.dataB8 = value; }
        }

        public byte DataC8
        {
            get { return Msg.dataC8; }
            set { Msg.dataC8 = value; }
        }

        public byte DataD8
        {
            get { return Msg.dataD8; }
            set { Msg.dataD8 = value; }
        }

        public byte DataE8
        {
            get { return Msg.dataE8; }
            set { Msg.dataE8 = value; }
        }

        public byte DataF8
        {
            get { return Msg.dataF8; }
            set { Msg.dataF8 = value; }
        }

        public byte DataG8
        {
            get { return Msg.dataG8; }
            set { Msg.dataG8 = value; }
        }

        public byte DataH8
        {
            get { return Msg.dataH8; }
            set { Msg.dataH8 = value; }
        }


        public UInt16 DataA16
        {
            get { return Msg.dataA16; }
            set { Msg.dataA16 = value; }
        }

        public UInt16 DataB16
        {
            get { return Msg.dataB16; }
            set { Msg.dataB16 = value; }
        }

        public UInt16 DataC16
        {
            get { return Msg.dataC16; }
            set { Msg.dataC16 = value; }
        }

        public UInt16 DataD16
        {
            get { return Msg.dataD16; }
            set { Msg.dataD16 = value; }
        }
        public CANUSB_Packet()
        {
            // A new CANMsgStruct is all zeros, so a fresh packet has id, timestamp, flags, length
            // and every payload byte at zero.
            Msg = new CANMsgStruct();
        }
    }
}
