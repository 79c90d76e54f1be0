/*
 * Runs the USB client between a comms box played on a socat line and a running server. The box
 * answers only the flush the client sends at start, and the client then registers with the serial
 * number given in FTD2XX_SERIAL. The server must be enabled and the line's reply set before the
 * client starts. The tests then relay packets between the line and a controller socket and check
 * error counts, status, logging and the report.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Xunit;

namespace Dyno.Tests
{
    /// <summary>The USB client between a comms box played on a socat line (through the FTD2XX stand-in) and a server.</summary>
    public class UsbClientTests : IDisposable
    {
        /// <summary>
        /// The flush the client must send; the box answers it with the same bytes under ID 0x10
        /// instead of 0x01.
        /// </summary>
        private static readonly byte[] flush = Line.Frame(1, 0x01, 0x6F, 0x10, 0, 0xA5, 0x55, 0, 0);
        /// <summary>
        /// Carries DD123456, the serial set through FTD2XX_SERIAL below.
        /// </summary>
        private static readonly byte[] identity = { 2, (byte)'D', (byte)'D', (byte)'1', (byte)'2', (byte)'3', (byte)'4', (byte)'5', (byte)'6', 0, 0 };

        private readonly DynoProgram server = new DynoProgram("DynoServer", "DynoServer");
        private readonly DynoProgram client = new DynoProgram("DynoClientUSB", "DynoClientUSB");
        private readonly Line line = new Line();

        public UsbClientTests()
        {
            server.Start();
            Assert.True(ServerCommandLineTests.Enabled(server), server.Report());
            line.Respond = chunk => chunk.AsSpan().IndexOf(flush) >= 0 ? Line.Frame(1, 0x10, 0x6F, 0x10, 0, 0xA5, 0x55, 0, 0) : null;
            // The client opens the line's near end as its device; the variables must be set before
            // Start.
            client.Environment["FTD2XX_DEVICE"] = line.NearEnd;
            client.Environment["FTD2XX_SERIAL"] = "DD123456";
            client.Start();
        }

        public void Dispose()
        {
            client.Dispose();
            line.Dispose();
            server.Dispose();
        }

        private Socket controller()
        {
            Socket consumer = Wire.Consumer(out byte[] reply, Wire.WaitForProducer("Digital Dyno (USB)", identity), 2);
            Assert.Equal(0, reply[12]);
            return consumer;
        }

        private static byte[] can(byte id)
        {
            return Line.Frame(1, id, 0x0F, 1, 2, 3, 4, 5, 6);
        }

        [Fact]
        public void FlushesTheBoxAndRegistersUnderItsSerialNumber()
        {
            Assert.True(line.WaitFor(flush));
            Assert.NotEqual(0, Wire.WaitForProducer("Digital Dyno (USB)", identity));
        }

        [Fact]
        public void BoxPacketsReachTheConsumerAndCorruptOnesAreDropped()
        {
            using (Socket consumer = controller())
            {
                byte[] corrupted = can(0x40);
                corrupted[13] ^= 1;
                // 0x41 and 0x42 arrive back to back, so the corrupted packet between them is
                // dropped without losing the one after it.
                line.Send(can(0x41).Concat(corrupted).Concat(can(0x42)));
                Assert.Equal(Wire.Frame(0x41, 0x0F, 1, 2, 3, 4, 5, 6), Wire.ReceiveFrame(consumer));
                Assert.Equal(Wire.Frame(0x42, 0x0F, 1, 2, 3, 4, 5, 6), Wire.ReceiveFrame(consumer));
            }
        }

        [Fact]
        public void ControllerFramesAreWrittenToTheBox()
        {
            using (Socket consumer = controller())
            {
                consumer.Send(Wire.Frame(0x20, 0x0F, 9, 8, 7, 6, 5, 4));
                Assert.True(line.WaitFor(Line.Frame(1, 0x20, 0x0F, 9, 8, 7, 6, 5, 4)));
            }
        }

        [Fact]
        public void ServerCommandsAreAnsweredAndTheLinkStaysUp()
        {
            using (Socket consumer = controller())
            {
                byte[] corrupted = can(0x40);
                corrupted[13] ^= 1;
                line.Send(corrupted);
                // One corrupted packet makes the USB error count read 1.
                Assert.True(DynoProgram.WaitUntil(() => client.Report().Contains("USB Error                = 1\n")), client.Report());

                byte[] status = Wire.ClientStatus(consumer);
                Assert.Equal(new byte[] { 1, 0, 0 }, status[8..11]);
                // The status reply carries the same count, 1, at offset 11.
                Assert.Equal(1u, Wire.U32(status, 11));

                // The logging command must leave the link up, which the next packet through
                // proves.
                consumer.Send(Wire.Packet(9, 0, 2, 0, 0x0C));
                Assert.True(DynoProgram.WaitUntil(() => client.LogFiles("Network Txed.csv.csv").Length == 1));
                line.Send(can(0x41));
                Assert.Equal(Wire.Frame(0x41, 0x0F, 1, 2, 3, 4, 5, 6), Wire.ReceiveFrame(consumer));
            }
        }

        [Fact]
        public void ReportShowsBothConnectionsEveryTwoSeconds()
        {
            Wire.WaitForProducer("Digital Dyno (USB)", identity);
            Assert.True(DynoProgram.WaitUntil(() => client.Report().Contains("USB Connection           = Connected to DD123456") && client.Report().Contains("Network Connection       = 127.0.0.1:")));
            string report = client.Report();
            Assert.Contains("USB Rx packets / sec     = ", report);
            // A different, non-empty report within 3 s shows the file is rewritten on its
            // two-second cycle.
            Assert.True(DynoProgram.WaitUntil(() => client.Report() != report && client.Report() != "", 3000));
        }
    }
}
