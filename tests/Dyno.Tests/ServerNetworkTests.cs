using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Dyno.Tests
{
    public class ServerNetworkTests : IDisposable
    {
        private readonly DynoProgram server = new DynoProgram("DynoServer", "DynoServer");

        public ServerNetworkTests()
        {
            server.Start();
            Assert.True(ServerCommandLineTests.Enabled(server), server.Report());
        }

        public void Dispose()
        {
            server.Dispose();
        }

        private static byte[] ping(uint runtime, byte type, byte lastOctet)
        {
            // 68 bytes: the sync string at 0, 16 and 1 at bytes 17 and 19, the runtime at 59, the
            // type at 63 and the IPv4 address 127.0.0.lastOctet at 64.
            byte[] ping = new byte[68];
            Encoding.ASCII.GetBytes(Wire.Sync).CopyTo(ping, 0);
            ping[17] = 16;
            ping[19] = 1;
            // HostToNetworkOrder puts the runtime big-endian; a runtime above int.MaxValue would
            // wrap in the cast.
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)runtime)).CopyTo(ping, 59);
            ping[63] = type;
            new byte[] { 127, 0, 0, lastOctet }.CopyTo(ping, 64);
            return ping;
        }

        /// <summary>Another server at 127.0.0.2 pinging for a while.</summary>
        private static void otherServerPings(uint runtime, byte lastOctet, int count)
        {
            using (UdpClient other = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
                for (int i = 0; i < count; i++)
                {
                    other.Send(ping(runtime, 1, lastOctet), 68, new IPEndPoint(IPAddress.Loopback, 62987));
                    Thread.Sleep(250);
                }
        }

        [Fact]
        public void DiscoveryIsAnsweredOnEachPortForTheServersSyncStringOnly()
        {
            foreach (int port in new[] { 52123, 59748, 63123 })
            {
                // Every port answers with 54 bytes: the 13-character sync string, 2 as a U32 at
                // 14, a 32-byte name at 20 and a non-zero U16 at 52.
                byte[] reply = Wire.Discover(port);
                Assert.Equal(54, reply.Length);
                Assert.Equal(Wire.Sync, Encoding.ASCII.GetString(reply, 0, 13));
                Assert.Equal(2u, Wire.U32(reply, 14));
                Assert.StartsWith("Dyno Server - v1.0.12", Encoding.ASCII.GetString(reply, 20, 32));
                Assert.NotEqual(0, Wire.U16(reply, 52));
            }
            // A request carrying a different sync string gets no reply.
            Assert.Null(Wire.Discover(52123, "Dyno Dynamics"));
        }

        [Fact]
        public void ProducerIsListedWhileConnected()
        {
            byte[] id = { 1, (byte)'A', (byte)'B', (byte)'C', (byte)'1', (byte)'2', (byte)'3', (byte)'4', (byte)'5', 0, 9 };
            using (Socket producer = Wire.Producer(id))
            {
                Assert.NotEqual(0, Wire.WaitForProducer("Test peer", id));
                // The count rises while the socket is open and drops to 0 once it closes, and the
                // producer list is then empty.
                Assert.True(DynoProgram.WaitUntil(() => server.Report().Contains("Producer count ......... = 1")));
            }
            Assert.True(DynoProgram.WaitUntil(() => server.Report().Contains("Producer count ......... = 0")));
            Assert.Empty(Wire.Producers());
        }

        [Fact]
        public void ConsumersAttachAndFramesAreRelayedBothWays()
        {
            using (Socket producer = Wire.Producer(new byte[11]))
            {
                ushort handle = Wire.WaitForProducer("Test peer");
                // Role 2 is controller and role 1 is listener; only one controller is allowed, so
                // the third consumer's reply has 1 at byte 12.
                using (Socket controller = Wire.Consumer(out byte[] reply, handle, 2))
                using (Socket listener = Wire.Consumer(out byte[] listenerReply, handle, 1))
                using (Socket secondController = Wire.Consumer(out byte[] refused, handle, 2))
                {
                    Assert.Equal(7u, Wire.U32(reply, 2));
                    Assert.Equal(0, reply[12]);
                    Assert.Equal(0, listenerReply[12]);
                    Assert.Equal(1, refused[12]);

                    byte[] data = Wire.Frame(0x10, 0x0F, 1, 2, 3, 4, 5, 6);
                    producer.Send(data);
                    // A producer frame reaches both the controller and the listener.
                    Assert.Equal(data, Wire.Receive(controller));
                    Assert.Equal(data, Wire.Receive(listener));

                    byte[] command = Wire.Frame(0x01, 0x6F, 0x10, 0, 0xA5, 0x55, 0, 0);
                    // A controller frame reaches the producer unchanged.
                    controller.Send(command);
                    Assert.Equal(command, Wire.Receive(producer));
                }
            }
        }

        [Fact]
        public void StatusRequestReportsTheCounts()
        {
            using (Socket producer = Wire.Producer(new byte[11]))
            {
                ushort handle = Wire.WaitForProducer("Test peer");
                using (Socket consumer = Wire.Consumer(out byte[] reply, handle, 1))
                {
                    // The 28-byte reply carries 14 at offset 2, like the 7 in the consumer reply,
                    // and the counts at 11, 15 and 23 read 1, 1 and 2 with one producer and one
                    // consumer attached.
                    byte[] status = Wire.Request(13);
                    Assert.Equal(28, status.Length);
                    Assert.Equal(14u, Wire.U32(status, 2));
                    Assert.Equal(1u, Wire.U32(status, 11));
                    Assert.Equal(1u, Wire.U32(status, 15));
                    Assert.Equal(2u, Wire.U32(status, 23));
                }
            }

            // A request split over two segments is taken whole.
            using (Socket socket = Wire.Connect())
            {
                // NoDelay makes the first 3 bytes go out on their own, and the 300 ms pause keeps
                // them apart, so the server must wait for the rest before answering.
                socket.NoDelay = true;
                byte[] request = Wire.Packet(13);
                socket.Send(request, 3, SocketFlags.None);
                Thread.Sleep(300);
                socket.Send(request, 3, request.Length - 3, SocketFlags.None);
                byte[] status = Wire.Receive(socket);
                Assert.NotNull(status);
                Assert.Equal(14u, Wire.U32(status, 2));
            }
        }

        [Fact]
        public void VerboseCommandChangesTheLogMode()
        {
            using (Wire.Producer(new byte[11]))
                Wire.WaitForProducer("Test peer");
            // Before the command, a producer registering leaves no REGISTERED line in the status
            // log.
            Assert.DoesNotContain("REGISTERED", server.StatusLog());

            using (Socket socket = Wire.Connect())
            {
                socket.Send(Wire.Packet(12, 0, 0, 0, 0x0C));
                // The server closes the link once the command is taken, before the producer comes.
                Assert.Null(Wire.Receive(socket));
            }
            using (Wire.Producer(new byte[11]))
                Assert.True(DynoProgram.WaitUntil(() => server.StatusLog().Contains("REGISTERED Producer")));
        }

        [Fact]
        public void KillCommandEndsTheInstalledServiceOnly()
        {
            // Run in the foreground, the kill command only prints that no service is installed,
            // and the process keeps running until interrupted.
            using (Socket socket = Wire.Connect())
                socket.Send(Wire.Packet(15));
            Assert.True(DynoProgram.WaitUntil(() => server.Output.ToString().Contains("DynoServer is not installed.")));
            Assert.False(server.Running.HasExited);
            server.Interrupt();
            Assert.True(server.Running.WaitForExit(15000));

            server.Run("i", server.Folder);
            server.Run("s");
            // Discover returning non-null means the service is answering on the network before the
            // kill is sent.
            Assert.True(DynoProgram.WaitUntil(() => server.Report().Contains("DynoServer_Enabled") && Wire.Discover() != null));
            using (Socket socket = Wire.Connect())
                socket.Send(Wire.Packet(15));
            Assert.True(DynoProgram.WaitUntil(() => server.Service() == null));
            Assert.Contains("*** Service stopped ***", server.StatusLog());
        }

        [Fact]
        public void AnOlderServerDisablesThisOneUntilItFallsQuiet()
        {
            otherServerPings(100000, 2, 8);
            Assert.True(DynoProgram.WaitUntil(() => server.Report().Contains("DynoServer_Disabled")));
            Assert.Null(Wire.Discover());
            Assert.True(ServerCommandLineTests.Enabled(server));
        }

        [Fact]
        public void AYoungerOrHigherAddressedServerDoesNotDisableThisOne()
        {
            // Neither a runtime of 0 nor one just 2 s above this server's uptime disables it, even
            // though the 100000 burst does.
            otherServerPings(0, 2, 12);
            otherServerPings(2 + (uint)(DateTime.Now - server.Running.StartTime).TotalSeconds, 2, 12);
            Assert.Contains("DynoServer_Enabled", server.Report());
            Assert.NotNull(Wire.Discover());
        }

        [Fact]
        public void TorpedoDisablesTheServerForTheLongWait()
        {
            // Torpedoing sets a 20000 run timeout and stops discovery replies, and the server must
            // be enabled again within 40 s.
            Assert.Contains("DynoServer torpedo sent to: 127.0.0.1", server.Run("t", "127.0.0.1"));
            Assert.True(DynoProgram.WaitUntil(() => server.Report().Contains("DynoServer_Torpedoed")));
            Assert.Contains("Server RunTimeout is ... = 20000", server.Report());
            Assert.Null(Wire.Discover());
            Assert.True(DynoProgram.WaitUntil(() => server.Report().Contains("DynoServer_Enabled"), 40000));
        }
    }
}
