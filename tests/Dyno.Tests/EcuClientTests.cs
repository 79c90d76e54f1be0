/*
 * Runs the ECU client against a running server, with its CAN adapter pointed at a plain file that
 * the tests fill with candump lines. Each test builds Motec or Haltech frames as text lines and
 * appends them to the file. It then reads the channel packets the server relays to a controller
 * socket until 3 s pass with nothing. The server must be enabled before the client starts, and the
 * client must have written a report before any frame goes on the bus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Xunit;

namespace Dyno.Tests
{
    /// <summary>The ECU client with its CAN adapter's bus in a file of candump lines, and a running server.</summary>
    public class EcuClientTests : IDisposable
    {
        /// <summary>
        /// The 11 bytes the client must register with under "ECU Interface"; WaitForProducer is
        /// handed them along with the name.
        /// </summary>
        private static readonly byte[] identity = { 2, (byte)'U', (byte)'S', (byte)'B', (byte)' ', (byte)'1', (byte)' ', (byte)' ', (byte)' ', 0, 9 };

        private readonly DynoProgram server = new DynoProgram("DynoServer", "DynoServer");
        private readonly DynoProgram client = new DynoProgram("DynoClientECU", "DynoClientECU");
        private readonly string bus;
        /// <summary>
        /// The first report that shows "USB Errors", kept by controller before any bus line is
        /// written so the Motec test can check it for NaN and ∞.
        /// </summary>
        private string firstReport = "";

        public EcuClientTests()
        {
            // The file must exist, empty, before the client starts, because PCAN_USB_DEVICE sends
            // the client's adapter to it; without the variable the client does not start.
            bus = Path.Combine(client.Folder, "bus");
            File.WriteAllText(bus, "");
            client.Environment["PCAN_USB_DEVICE"] = bus;
        }

        public void Dispose()
        {
            client.Dispose();
            server.Dispose();
        }

        /// <summary>
        /// Brings up the server, then the client, and returns a consumer holding the controller
        /// role (2); reply byte 12 is 0 when accepted, while ServerNetworkTests shows a second
        /// controller getting 1.
        /// </summary>
        private Socket controller()
        {
            server.Start();
            Assert.True(ServerCommandLineTests.Enabled(server), server.Report());
            client.Start();
            // Frames are written only after a report exists, and that first report is kept for
            // later checks.
            Assert.True(DynoProgram.WaitUntil(() => (firstReport = client.Report()).Contains("USB Errors")));
            Socket consumer = Wire.Consumer(out byte[] reply, Wire.WaitForProducer("ECU Interface", identity), 2);
            Assert.Equal(0, reply[12]);
            return consumer;
        }

        private void write(IEnumerable<string> frames)
        {
            // Appends, so earlier lines stay in place and each call's frames follow them.
            File.AppendAllLines(bus, frames);
        }

        /// <summary>17 data packets on ID 1520 (5F0), then the last packet: 3 bytes, count 139, markers.</summary>
        private static IEnumerable<string> motecFrame(byte rpmLow)
        {
            // Packet p byte i carries p*8+i, so the data runs 0 to 135 except byte 0, which is
            // rpmLow; 17 × 8 = 136 bytes plus the 3 in the last packet give the count 139, sent as
            // 0x8B.
            for (int packet = 0; packet < 17; packet++)
                yield return "5F0#" + Convert.ToHexString(Enumerable.Range(0, 8).Select(i => (byte)(packet == 0 && i == 0 ? rpmLow : packet * 8 + i)).ToArray());
            yield return "5F0#AABBCC8BFCFBFA00";
        }

        /// <summary>Five packets on IDs 010-014, the sent byte and markers at the end, then the sum.</summary>
        private static IEnumerable<string> haltechFrame(bool corrupt)
        {
            // Packet p byte i is p*8+i+1, so packet 0 holds 1 to 8 and packet 4 starts at 33
            // before its overrides.
            byte[][] packets = Enumerable.Range(0, 5).Select(p => Enumerable.Range(0, 8).Select(i => (byte)(p * 8 + i + 1)).ToArray()).ToArray();
            packets[3][6] = 0x1E;
            packets[3][7] = 0xFC;
            packets[4][0] = 0xFB;
            packets[4][1] = 0xFA;
            // With the overrides, packets 0 to 3 sum to 36+100+164+447 = 747, and adding 0xFB and
            // 0xFA gives 1248, kept in a byte as 0xE0, or 0xE1 when corrupt.
            packets[4][2] = (byte)(packets.Take(4).Sum(p => p.Sum(b => b)) + 0xFB + 0xFA + (corrupt ? 1 : 0));
            // "01" plus the index 0 to 4 gives IDs 010 to 014.
            return packets.Select((p, i) => "01" + i + "#" + Convert.ToHexString(p));
        }

        /// <summary>The channel packets that arrive until the line falls quiet.</summary>
        private static List<byte[]> channels(Socket consumer)
        {
            List<byte[]> received = new List<byte[]>();
            // ReceiveFrame returns null after 3000 ms of silence, which ends the loop; every frame
            // before that must carry 0x90 0xFA at bytes 8 and 9.
            for (byte[] frame; (frame = Wire.ReceiveFrame(consumer, 3000)) != null; )
            {
                Assert.Equal(new byte[] { 0x90, 0xFA }, frame[8..10]);
                received.Add(frame);
            }
            return received;
        }

        [Fact]
        public void DoesNotStartWithoutTheAdapter()
        {
            client.Environment.Remove("PCAN_USB_DEVICE");
            Assert.Contains("DynoClientECU service did not start.", client.Run());
        }

        [Fact]
        public void RegistersOnceTheAdapterOpens()
        {
            server.Start();
            Assert.True(ServerCommandLineTests.Enabled(server), server.Report());
            client.Start();
            Assert.NotEqual(0, Wire.WaitForProducer("ECU Interface", identity));
        }

        [Fact]
        public void MotecFramesBecomeEightySevenChannelsAndTheReportShowsThem()
        {
            using (Socket consumer = controller())
            {
                // Three frames go out, but the assertions expect channels for only two of them,
                // those with rpmLow 0x10 and 0x20, at 87 each.
                write(motecFrame(0).Concat(motecFrame(0x10)).Concat(motecFrame(0x20)));
                List<byte[]> received = channels(consumer);
                Assert.Equal(2 * 87, received.Count);
                Assert.Equal(1, received[1][14] + (received[1][15] << 8));
                // Bytes 10 and 11 number the channels 1 to 87, and the numbering starts again for
                // the second frame.
                Assert.Equal(Enumerable.Range(1, 87).Concat(Enumerable.Range(1, 87)), received.Select(f => (int)Wire.U16(f, 10)));
                // Channel 1 of the first reported frame is 0x1001 sent low byte first: frame bytes
                // 0 and 1 are rpmLow 0x10 and 1.
                Assert.Equal(new byte[] { 0x01, 0x10 }, received[0][12..14]);
                // Channel 87 takes 0xCC, the third byte of the last packet, with a zero high byte.
                Assert.Equal(new byte[] { 0x00, 0xCC }, received[86][12..14]);
                // 8193 is 0x2001, built from rpmLow 0x20 and byte 1 of the third frame, so the
                // report follows the latest frame.
                Assert.True(DynoProgram.WaitUntil(() => client.Report().Contains("RPM                  = 8193 rpm")), client.Report());
                Assert.Contains("Frame format errors    = 0", client.Report());
                Assert.DoesNotContain("NaN", firstReport);
                Assert.DoesNotContain("∞", firstReport);
            }
        }

        [Fact]
        public void HaltechConfigMovesTheFilterAndBadFramesAreCounted()
        {
            using (Socket consumer = controller())
            {
                // The controller frame switches the ECU type, and the report must confirm Haltech
                // before any bus line is written.
                consumer.Send(Wire.Frame(0x09, 0x2F, 0x10, 0x00, 0x01, 0, 0, 0));
                Assert.True(DynoProgram.WaitUntil(() => client.Report().Contains("ECU Type: Haltech ECU")));

                // Once Haltech is set, the Motec frame yields nothing and the good Haltech frame
                // yields channels 1 to 13.
                write(motecFrame(0).Concat(haltechFrame(false)));
                List<byte[]> received = channels(consumer);
                Assert.Equal(Enumerable.Range(1, 13), received.Select(f => (int)Wire.U16(f, 10)));

                write(haltechFrame(true));
                // A sum off by one yields no channels and raises the format error count to 1.
                Assert.Empty(channels(consumer));
                Assert.True(DynoProgram.WaitUntil(() => client.Report().Contains("Frame format errors    = 1")), client.Report());
            }
        }

        [Fact]
        public void ServerCommandsAreAnsweredAndCanUsbFramesLogged()
        {
            using (Socket consumer = controller())
            {
                byte[] status = Wire.ClientStatus(consumer);
                // Status offset 11 reads 0 here; in the USB test it reads 1 after one counted
                // error.
                Assert.Equal(0u, Wire.U32(status, 11));

                consumer.Send(Wire.Packet(9, 0, 4, 0, 4));
                write(motecFrame(0).Concat(motecFrame(0)));
                // As in the Motec test, the frames written yield channels for one frame fewer: two
                // frames give 87.
                Assert.Equal(87, channels(consumer).Count);
                string[] logs = client.LogFiles("CANUSB Rxed.csv");
                Assert.Single(logs);
                // The receive log holds one line per CAN line written: 2 frames × 18 lines = 36.
                Assert.Equal(36, File.ReadAllLines(logs[0]).Length);
            }
        }
    }
}
