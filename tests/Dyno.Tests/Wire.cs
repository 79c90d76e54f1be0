/*
 * Plays the programs' network peers over loopback. Discover sends a UDP discovery request and
 * returns the raw reply. Connect reads a TCP port from that reply and opens a connection to it, so
 * every Connect performs a fresh discovery. Packets have a 2-byte total length, a 4-byte command
 * at offsets 2 to 5 and the body from offset 8. Receive returns packets with their length prefix,
 * so the U16 and U32 offsets used elsewhere index the whole packet. All integers are big-endian.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Dyno.Tests
{
    /// <summary>
    /// The peers of the programs, played over loopback: a consumer (or a producer) that finds the
    /// server by discovery and talks to it in the programs' TCP packets.
    /// </summary>
    static class Wire
    {
        public const string Sync = "Rollbench Lab";

        public static byte[] Discover(int port = 52123, string sync = Sync)
        {
            // The request is 52 bytes: the sync text at 0, byte 17 set to 1, and a name padded to
            // 31 characters at offset 20.
            byte[] request = new byte[52];
            Encoding.ASCII.GetBytes(sync).CopyTo(request, 0);
            request[17] = 1;
            Encoding.ASCII.GetBytes("Test peer".PadRight(31)).CopyTo(request, 20);
            // Binding to port 0 gives an ephemeral local port, and the reply comes back to it.
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                udp.Client.ReceiveTimeout = 2000;
                udp.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, port));
                try
                {
                    IPEndPoint from = null;
                    return udp.Receive(ref from);
                }
                catch (SocketException)
                {
                    // When no reply arrives within 2000 ms, Receive throws and this returns null,
                    // so callers can tell that no server answered.
                    return null;
                }
            }
        }

        /// <summary>A TCP connection to the port a discovery reply hands out.</summary>
        public static Socket Connect()
        {
            byte[] reply = Discover();
            Assert.NotNull(reply);
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.ReceiveTimeout = 5000;
            // The port is bytes 52 and 53 of the reply, big-endian.
            socket.Connect(IPAddress.Loopback, U16(reply, 52));
            return socket;
        }

        public static byte[] Packet(uint command, params byte[] body)
        {
            byte[] packet = new byte[8 + body.Length];
            // The length counts the 8-byte header. Bytes 6 and 7 stay zero. For example,
            // Packet(10) is 00 08 00 00 00 0A 00 00.
            packet[0] = (byte)(packet.Length >> 8);
            packet[1] = (byte)packet.Length;
            packet[2] = (byte)(command >> 24);
            packet[3] = (byte)(command >> 16);
            packet[4] = (byte)(command >> 8);
            packet[5] = (byte)command;
            body.CopyTo(packet, 8);
            return packet;
        }

        /// <summary>A relayed data frame: length 16, wrapper 8, service 0, then the CAN bytes.</summary>
        public static byte[] Frame(params byte[] can)
        {
            return Packet(8, can);
        }

        public static byte[] Concat(this byte[] first, byte[] second)
        {
            byte[] both = new byte[first.Length + second.Length];
            first.CopyTo(both, 0);
            second.CopyTo(both, first.Length);
            return both;
        }

        /// <summary>Reads one length-prefixed packet, or null when none comes in time.</summary>
        public static byte[] Receive(Socket socket)
        {
            try
            {
                byte[] length = read(socket, 2);
                // The length field includes its own two bytes, so length minus 2 more bytes are
                // read.
                return length.Concat(read(socket, (length[0] << 8) + length[1] - 2));
            }
            catch (SocketException)
            {
                // This is reached on the 5000 ms receive timeout set by Connect, and when read
                // finds the peer closed.
                return null;
            }
        }

        /// <summary>The next packet that is not a keep-alive frame (all 0xFF), or null after the wait.</summary>
        public static byte[] ReceiveFrame(Socket socket, int milliseconds = 5000)
        {
            Stopwatch waited = Stopwatch.StartNew();
            byte[] packet;
            // The wait is checked only between receives, so a blocked Receive can overrun it by up
            // to the socket timeout.
            do
                packet = Receive(socket);
            while (packet != null && keepAlive(packet) && waited.ElapsedMilliseconds < milliseconds);
            return (packet != null && keepAlive(packet)) ? null : packet;
        }

        private static bool keepAlive(byte[] packet)
        {
            // A keep-alive is command 8 with every body byte 0xFF. An 8-byte packet with command 8
            // and no body also matches, because TrueForAll is true on an empty array.
            return U32(packet, 2) == 8 && Array.TrueForAll(packet[8..], b => b == 0xFF);
        }

        public static byte[] Request(uint command, params byte[] body)
        {
            // Each request uses its own connection, which is closed once the one reply is read.
            using (Socket socket = Connect())
            {
                socket.Send(Packet(command, body));
                return Receive(socket);
            }
        }

        /// <summary>A client's status request (10) through the server; its 15-byte reply (11).</summary>
        public static byte[] ClientStatus(Socket consumer)
        {
            consumer.Send(Packet(10));
            byte[] status = ReceiveFrame(consumer);
            Assert.Equal(15, status.Length);
            Assert.Equal(11u, U32(status, 2));
            return status;
        }

        public static Socket Producer(byte[] id)
        {
            Socket socket = Connect();
            // The body is a 2-byte id length followed by the id. Only the low byte carries the
            // length, so ids must be shorter than 256 bytes. No reply is read here.
            socket.Send(Packet(3, new byte[] { 0, (byte)id.Length }.Concat(id)));
            return socket;
        }

        /// <summary>Registers a consumer on (handle, mode) pairs; the reply is 7 with a status byte each.</summary>
        public static Socket Consumer(out byte[] reply, params ushort[] handlesAndModes)
        {
            List<byte> body = new List<byte> { 0, (byte)(handlesAndModes.Length / 2) };
            for (int i = 0; i < handlesAndModes.Length; i += 2)
                body.AddRange(new byte[] { (byte)(handlesAndModes[i] >> 8), (byte)handlesAndModes[i], (byte)handlesAndModes[i + 1] });
            Socket socket = Connect();
            socket.Send(Packet(6, body.ToArray()));
            reply = Receive(socket);
            return socket;
        }

        /// <summary>The producer list (4 -> 5): handle, id bytes and identifier of each producer.</summary>
        public static List<(ushort handle, byte[] id, string identifier)> Producers()
        {
            byte[] reply = Request(4);
            Assert.Equal(5u, U32(reply, 2));
            List<(ushort, byte[], string)> producers = new List<(ushort, byte[], string)>();
            // The count is a U16 at offset 8 and the entries start at 10. Each entry holds a
            // handle, an id length, the id, a 32-byte ASCII identifier and one byte that is
            // skipped. With a 3-byte id an entry is 4 + 3 + 32 + 1 = 40 bytes.
            int at = 10;
            for (int i = 0; i < U16(reply, 8); i++)
            {
                int idLength = U16(reply, at + 2);
                producers.Add((U16(reply, at), reply[(at + 4)..(at + 4 + idLength)], Encoding.ASCII.GetString(reply, at + 4 + idLength, 32)));
                at += 4 + idLength + 32 + 1;
            }
            return producers;
        }

        /// <summary>Waits for a producer whose identifier starts with the given text and whose id is as given.</summary>
        public static ushort WaitForProducer(string identifier, byte[] id = null)
        {
            (ushort handle, byte[] id, string identifier) found = default;
            // Polls for up to 30000 ms, discovering again on every try. Find returns a default
            // tuple whose id is null when nothing matches, so a null id means not found.
            // StartsWith allows for padding in the fixed 32-byte identifier.
            Assert.True(DynoProgram.WaitUntil(() => (found = Producers().Find(p => p.identifier.StartsWith(identifier) && (id == null || id.AsSpan().SequenceEqual(p.id)))).id != null, 30000), "no producer " + identifier);
            return found.handle;
        }

        public static ushort U16(byte[] bytes, int at)
        {
            return (ushort)((bytes[at] << 8) + bytes[at + 1]);
        }

        public static uint U32(byte[] bytes, int at)
        {
            // For example, the bytes 00 00 00 0B give 11.
            return ((uint)U16(bytes, at) << 16) + U16(bytes, at + 2);
        }

        private static byte[] read(Socket socket, int count)
        {
            byte[] bytes = new byte[count];
            for (int got = 0; got < count; )
            {
                // Receive may return fewer bytes than asked, so the loop continues until count
                // bytes arrive. A return of 0 means the peer closed.
                int n = socket.Receive(bytes, got, count - got, SocketFlags.None);
                if (n == 0)
                    throw new SocketException();
                got += n;
            }
            return bytes;
        }
    }
}
