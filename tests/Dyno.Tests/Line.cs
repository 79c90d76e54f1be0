/*
 * Simulates a serial device for tests: socat links two ptys in a fresh temp folder, the program
 * under test opens one and this class opens the other. A background thread appends every incoming
 * chunk to Received and, when Respond returns bytes, writes them back. Tests poll Received with
 * WaitFor while that thread fills it, so Received is guarded by locking on itself. Writes are
 * guarded by locking farEnd, because tests call Send while the reader thread may be answering.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Dyno.Tests
{
    /// <summary>
    /// A serial line made of a socat pty pair: the program opens NearEnd, the test plays the
    /// device on the far end. Everything the device receives is kept in Received; Respond, when
    /// set, answers each chunk as it arrives.
    /// </summary>
    sealed class Line : IDisposable
    {
        public readonly string NearEnd;
        public readonly List<byte> Received = new List<byte>();
        public Func<byte[], byte[]> Respond;

        private readonly Process socat;
        private readonly FileStream farEnd;

        public Line()
        {
            // A new Guid folder per line keeps parallel tests from sharing pty link names.
            string folder = Path.Combine(Path.GetTempPath(), "dyno-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            NearEnd = Path.Combine(folder, "line");
            string far = Path.Combine(folder, "device");
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + NearEnd + " pty,raw,echo=0,link=" + far);
            // socat creates the links after it starts, so this waits up to 5000 ms for both before
            // opening the far end.
            Xunit.Assert.True(DynoProgram.WaitUntil(() => File.Exists(NearEnd) && File.Exists(far), 5000));
            // A buffer size of 1 leaves the stream effectively unbuffered, so writes reach the pty
            // at once and reads return what has arrived.
            farEnd = new FileStream(far, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            new Thread(readFarEnd) { IsBackground = true }.Start();
        }

        /// <summary>One packet in the device framing: 37 55 A0, length, payload, checksum.</summary>
        public static byte[] Frame(params byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 5];
            new byte[] { 0x37, 0x55, 0xA0, (byte)payload.Length }.CopyTo(frame, 0);
            payload.CopyTo(frame, 4);
            // The checksum makes the byte sum of the whole frame end in 0xFF. For payload 01 the
            // header and payload sum to 0x12E, so the checksum is 0xFF - 0x2E = 0xD1.
            int sum = 0;
            for (int i = 0; i < frame.Length - 1; i++)
                sum += frame[i];
            frame[frame.Length - 1] = (byte)(0xFF - (sum & 0xFF));
            return frame;
        }

        public void Send(byte[] bytes)
        {
            lock (farEnd)
            {
                farEnd.Write(bytes, 0, bytes.Length);
                farEnd.Flush();
            }
        }

        /// <summary>Waits until the device has received this byte sequence.</summary>
        public bool WaitFor(byte[] expected, int milliseconds = 10000)
        {
            return DynoProgram.WaitUntil(() => contains(expected), milliseconds);
        }

        private bool contains(byte[] expected)
        {
            byte[] received;
            // The list is copied under the lock so the search does not race the reader thread's
            // AddRange.
            lock (Received)
                received = Received.ToArray();
            // The search matches the sequence anywhere in everything received so far, including
            // bytes from earlier exchanges.
            return received.AsSpan().IndexOf(expected) >= 0;
        }

        private void readFarEnd()
        {
            byte[] buffer = new byte[4096];
            try
            {
                int n;
                while ((n = farEnd.Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] chunk = buffer[..n];
                    lock (Received)
                        Received.AddRange(chunk);
                    // Respond runs on the reader thread and sees chunks as the pty delivers them,
                    // so one device packet may arrive split across several calls.
                    byte[] answer = Respond?.Invoke(chunk);
                    if (answer != null)
                        Send(answer);
                }
            }
            catch (IOException)
            { }
        }

        public void Dispose()
        {
            if (!socat.HasExited)
                socat.Kill();
            farEnd.Dispose();
        }
    }
}
