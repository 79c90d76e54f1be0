/*
 * Runs the serial client between a dyno played on a socat line and a running server. The
 * constructor starts the server, sets how the line answers the client's two polls, writes the port
 * into the client's config file, and only then starts the client. A timer keeps idle packets
 * flowing the whole time. The tests send dyno packets on the line and read the relayed frames at a
 * controller socket, or send controller frames and wait for them on the line. Each test also
 * checks the client's error counts, status reply and report file.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Dyno.Tests
{
    /// <summary>The serial client between a dyno played on a socat line and a running server.</summary>
    public class SerialClientTests : IDisposable
    {
        private static readonly byte[] pollSerialNumber = Line.Frame(5, 0, 0, 0, 0);
        private static readonly byte[] pollDynoType = Line.Frame(5, 1, 0, 0, 0);
        /// <summary>
        /// The serial number comes from the reply to the first poll and 0x2A from the reply to the
        /// second, which sends it low byte first while the identity holds it high byte first.
        /// </summary>
        private static readonly byte[] identity = { 1, (byte)'S', (byte)'N', (byte)'1', (byte)'2', (byte)'3', (byte)'4', (byte)'5', (byte)'6', 0, 0x2A };

        private readonly DynoProgram server = new DynoProgram("DynoServer", "DynoServer");
        private readonly DynoProgram client = new DynoProgram("DynoClientSerial", "DynoClientSerial");
        private readonly Line line = new Line();
        private readonly Timer stream;

        public SerialClientTests()
        {
            // The port raises DataReceived once 32 bytes wait (ReceivedBytesThreshold), so this
            // dyno streams as a real one does: an idle packet, all 0xFF, every 100 ms, which the
            // consumer side skips like a keep-alive.
            stream = new Timer(idle => line.Send(Line.Frame(1, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF)), null, 0, 100);
            server.Start();
            Assert.True(ServerCommandLineTests.Enabled(server), server.Report());
            // Only chunks holding one of the two polls get an answer; null sends nothing back.
            // This must be set before client.Start so the first polls are answered.
            line.Respond = chunk => chunk.AsSpan().IndexOf(pollSerialNumber) >= 0 ? Line.Frame(6, 0, 0, 0, 0, (byte)'S', (byte)'N', (byte)'1', (byte)'2', (byte)'3', (byte)'4', (byte)'5', (byte)'6')
                                  : chunk.AsSpan().IndexOf(pollDynoType) >= 0 ? Line.Frame(6, 1, 0, 0, 0, 0x2A, 0)
                                  : null;
            // The client reads its port from this file, so the file must be written before Start.
            File.WriteAllText(Path.Combine(client.Folder, "DynoClientSerial.DAT"), "PORT=" + line.NearEnd + "\n");
            client.Start();
        }

        public void Dispose()
        {
            // The timer is stopped first so that no idle packet is sent on a disposed line.
            stream.Dispose();
            client.Dispose();
            line.Dispose();
            server.Dispose();
        }

        private Socket controller()
        {
            // Role 2 asks for the controller; reply byte 12 is 0 when granted.
            Socket consumer = Wire.Consumer(out byte[] reply, Wire.WaitForProducer("Gen1 Analog Dyno (Serial)", identity), 2);
            Assert.Equal(0, reply[12]);
            return consumer;
        }

        [Fact]
        public void RegistersUnderTheSerialNumberAndTypeTheDynoReports()
        {
            Assert.True(line.WaitFor(pollSerialNumber));
            Assert.True(line.WaitFor(pollDynoType));
            Assert.NotEqual(0, Wire.WaitForProducer("Gen1 Analog Dyno (Serial)", identity));
        }

        private static byte[] can(byte id)
        {
            return Line.Frame(1, id, 0x0F, 1, 2, 3, 4, 5, 6);
        }

        private static byte[] frame(byte id)
        {
            return Wire.Frame(id, 0x0F, 1, 2, 3, 4, 5, 6);
        }

        [Fact]
        public void DynoPacketsReachTheConsumerAsFrames()
        {
            using (Socket consumer = controller())
            {
                line.Send(can(0x10));
                Assert.Equal(frame(0x10), Wire.ReceiveFrame(consumer));

                // A type-3 packet that arrives before any type-2 packet is only acknowledged with
                // Frame(4, 7), and no frame reaches the consumer, since the next one received is
                // 0x20.
                line.Send(Line.Frame(3, 7, 0x11, 0x22, 0xAA, 0xBB));
                Assert.True(line.WaitFor(Line.Frame(4, 7)));
                // The type-2 packet pairs IDs 0x20 and 0x21 with 1 and 2; the type-3 data pairs AA
                // BB and CC DD go to them in that order, and each frame ends with 11 22 from the
                // same packet.
                line.Send(Line.Frame(2, 7, 0x20, 1, 0x21, 2).Concat(Line.Frame(3, 7, 0x11, 0x22, 0xAA, 0xBB, 0xCC, 0xDD)));
                Assert.Equal(Wire.Frame(0x20, 0x0F, 1, 0, 0xAA, 0xBB, 0x11, 0x22), Wire.ReceiveFrame(consumer));
                Assert.Equal(Wire.Frame(0x21, 0x0F, 2, 0, 0xCC, 0xDD, 0x11, 0x22), Wire.ReceiveFrame(consumer));

                byte[] corrupted = can(0x30);
                // Flipping one bit spoils the packet: the client drops it, still forwards 0x31
                // behind it, and counts exactly one serial error.
                corrupted[13] ^= 1;
                line.Send(corrupted.Concat(can(0x31)));
                Assert.Equal(frame(0x31), Wire.ReceiveFrame(consumer));
                Assert.True(DynoProgram.WaitUntil(() => client.Report().Contains("Serial Error             = 1\n")), client.Report());
            }
        }

        [Fact]
        public void ControllerFramesAreWrittenToTheDyno()
        {
            ushort handle;
            using (Socket consumer = controller())
            {
                consumer.Send(Wire.Frame(0x20, 0x0F, 9, 8, 7, 6, 5, 4));
                Assert.True(line.WaitFor(Line.Frame(1, 0x20, 0x0F, 9, 8, 7, 6, 5, 4)));

                // A packet shorter than its header: the client drops the link and registers again.
                handle = Wire.WaitForProducer("Gen1 Analog Dyno (Serial)", identity);
                consumer.Send(new byte[] { 0, 3, 1 });
            }
            // The handle read before the short packet tells the new registration apart from the
            // old one; up to 30 s are allowed for it.
            Assert.True(DynoProgram.WaitUntil(() => Wire.Producers().Exists(p => p.identifier.StartsWith("Gen1 Analog Dyno (Serial)") && p.handle != handle), 30000));
        }

        [Fact]
        public void ServerCommandsAreAnsweredAndTheLinkStaysUp()
        {
            using (Socket consumer = controller())
            {
                byte[] status = Wire.ClientStatus(consumer);
                // This client reports 1 1 7 in bytes 8 to 10 where the USB client reports 1 0 0,
                // and offset 11 reads 0.
                Assert.Equal(new byte[] { 1, 1, 7 }, status[8..11]);
                Assert.Equal(0u, Wire.U32(status, 11));

                // This command makes the client open a Network Txed log; the frame after it shows
                // the link is still carrying data.
                consumer.Send(Wire.Packet(9, 0, 2, 0, 0x0C));
                Assert.True(DynoProgram.WaitUntil(() => client.LogFiles("Network Txed.csv.csv").Length == 1));
                line.Send(can(0x10));
                Assert.Equal(frame(0x10), Wire.ReceiveFrame(consumer));
            }
        }

        [Fact]
        public void ReportShowsBothConnectionsEveryTwoSeconds()
        {
            string first = "";
            // "Serial Reset" marks a report that has been written, and that first report must show
            // no NaN or ∞.
            Assert.True(DynoProgram.WaitUntil(() => (first = client.Report()).Contains("Serial Reset")));
            Assert.DoesNotContain("NaN", first);
            Assert.DoesNotContain("∞", first);
            Wire.WaitForProducer("Gen1 Analog Dyno (Serial)", identity);
            Assert.True(DynoProgram.WaitUntil(() => client.Report().Contains("Serial Connection        = SN123456") && client.Report().Contains("Network Connection       = 127.0.0.1:")));
            string report = client.Report();
            Assert.Contains("Serial Rx packets / sec  = ", report);
            // A different, non-empty report within 3 s shows the file is rewritten, and an empty
            // read in between does not count as the change.
            Assert.True(DynoProgram.WaitUntil(() => client.Report() != report && client.Report() != "", 3000));
        }
    }
}
