/*
 * Tests the ECU ProtocolHandler's Haltech and Motec frame rules and the USB client's byte-by-byte
 * packet checker. It builds CANUSB_Packet values from plain bytes, queues them, runs ten handler
 * passes, and reads the program's static frame and error counters. Those counters are shared
 * across tests, so each check compares their change against a snapshot taken before the run.
 */
using System.Collections.Generic;
using System.Linq;
using DynoClientECU;
using Xunit;

namespace Dyno.Tests
{
    /// <summary>The frame rules of the ECU decoder and the USB client's packet parser, on their own classes.</summary>
    public class DecodingRuleTests
    {
        /// <summary>
        /// Copies up to 8 bytes into a zeroed 8-byte array and packs it with BitConverter, so
        /// Data[0] becomes the low byte on a little-endian machine; more than 8 bytes would make
        /// CopyTo throw.
        /// </summary>
        private static CANUSB_Packet packet(uint id, params byte[] data)
        {
            CANUSB_Packet packet = new CANUSB_Packet();
            packet.ID = id;
            packet.Length = (byte)data.Length;
            byte[] bytes = new byte[8];
            data.CopyTo(bytes, 0);
            packet.Data = System.BitConverter.ToUInt64(bytes, 0);
            return packet;
        }

        /// <summary>
        /// Five packets with IDs 0x10 to 0x14, where packet p carries bytes p*8+1 to p*8+8. Bytes G
        /// and H of the fourth packet and A and B of the fifth are then overwritten with fixed
        /// values, and C of the fifth gets the byte sum.
        /// </summary>
        private static CANUSB_Packet[] haltechFrame()
        {
            CANUSB_Packet[] frame = Enumerable.Range(0, 5).Select(p => packet((uint)(0x10 + p), Enumerable.Range(0, 8).Select(i => (byte)(p * 8 + i + 1)).ToArray())).ToArray();
            frame[3].DataG8 = 0x1E;
            frame[3].DataH8 = 0xFC;
            frame[4].DataA8 = 0xFB;
            frame[4].DataB8 = 0xFA;
            // The byte cast keeps only the low 8 bits of the total, so a total of 1248 gives 0xE0.
            frame[4].DataC8 = (byte)(frame.Take(4).Sum(p => System.BitConverter.GetBytes(p.Data).Sum(b => b)) + 0xFB + 0xFA);
            return frame;
        }

        /// <summary>Runs frames through the handler as DriverUSB and DynoClientECU do; returns (written, format errors).</summary>
        private static (int written, int errors) decode(IEnumerable<CANUSB_Packet> packets, bool motec)
        {
            Queue<CANUSB_Packet> queue = new Queue<CANUSB_Packet>(packets);
            // The handler takes the queue by reference and consumes packets from it during the
            // passes.
            ProtocolHandler handler = new ProtocolHandler(ref queue);
            // Snapshots the static counters so the result is only what this run added.
            int written = DynoClientECU.DynoClientECU.DEBUG_Frames_Written, errors = DynoClientECU.DynoClientECU.DEBUG_Format_Errors;
            // Ten rounds of process-then-send; only what these rounds write or reject is counted.
            for (int pass = 0; pass < 10; pass++)
            {
                if (motec)
                {
                    handler.processMotec();
                    handler.sendMotecData();
                }
                else
                {
                    handler.processHaltech();
                    handler.sendHaltechData();
                }
            }
            return (DynoClientECU.DynoClientECU.DEBUG_Frames_Written - written, DynoClientECU.DynoClientECU.DEBUG_Format_Errors - errors);
        }

        [Fact]
        public void HaltechFramesNeedTheirIdsInOrderTheMarkersAndTheSum()
        {
            Assert.Equal((1, 0), decode(haltechFrame(), false));

            CANUSB_Packet[] outOfOrder = haltechFrame();
            // The third packet now repeats the fourth packet's ID 0x13, so the IDs are no longer
            // in order and the frame counts as one format error.
            outOfOrder[2].ID = 0x13;
            Assert.Equal((0, 1), decode(outOfOrder, false));

            CANUSB_Packet[] noMarker = haltechFrame();
            // Clearing the last byte of the fourth packet removes one of its fixed values.
            noMarker[3].DataH8 = 0;
            Assert.Equal((0, 1), decode(noMarker, false));
        }

        [Fact]
        public void MotecFramesNeedSeventeenDataPacketsBeforeTheLastPacket()
        {
            // The closing packet: bytes 0xFC, 0xFB, 0xFA at positions 4–6. One is sent first so
            // the handler sees a boundary before the data.
            CANUSB_Packet last = packet(1520, 0xAA, 0xBB, 0xCC, 139, 0xFC, 0xFB, 0xFA);
            IEnumerable<CANUSB_Packet> data(int count) => Enumerable.Range(0, count).Select(i => packet(1520, (byte)i, 1, 2, 3, 4, 5, 6, 7));

            Assert.Equal((1, 0), decode(new[] { last }.Concat(data(17)).Append(last), true));
            // With 16 data packets between the closing packets, the frame counts as one error, and
            // the 17 that follow have no closing packet, so nothing is written.
            Assert.Equal((0, 1), decode(new[] { last }.Concat(data(16)).Append(last).Concat(data(17)), true));
        }

        [Fact]
        public void UsbPacketsAreFoundOnlyWholeAsType1WithAGoodChecksum()
        {
            // Shared through ref across every byte fed, so the checker's partial state carries
            // over between calls.
            DynoClientUSB.CAN_Packet found = new DynoClientUSB.CAN_Packet();
            int errors = DynoClientUSB.DynoClientUSB.DEBUG_USBErrors;
            int feed(byte[] bytes) => bytes.Count(b => DynoClientUSB.CAN_Packet.checkForUSBPacket(ref found, b) == DynoClientUSB.CAN_Packet.CAN_PKT_CHECKER_STATUS.CAN_PACKET_FOUND);

            // A type-2 frame and a frame with only seven data bytes each add exactly one USB error
            // and yield no packet.
            Assert.Equal(0, feed(Line.Frame(2, 1, 2, 3, 4, 5, 6, 7, 8)));
            Assert.Equal(0, feed(Line.Frame(1, 1, 2, 3, 4, 5, 6, 7)));
            Assert.Equal(2, DynoClientUSB.DynoClientUSB.DEBUG_USBErrors - errors);

            // A whole type-1 frame with a good checksum is reported as found exactly once, and
            // rewrapping its data gives back the same bytes.
            Assert.Equal(1, feed(Line.Frame(1, 0x10, 0x6F, 0x10, 0, 0xA5, 0x55, 0, 0)));
            Assert.Equal(new byte[] { 0x10, 0x6F, 0x10, 0, 0xA5, 0x55, 0, 0 }, found.Data);
            Assert.Equal(Line.Frame(1, 0x10, 0x6F, 0x10, 0, 0xA5, 0x55, 0, 0), found.getWrappedPacket());
        }
    }
}
