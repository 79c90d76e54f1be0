// Stand-in for PCANLight, the CAN adapter's driver API (a vendor wrapper around a native driver,
// served by no registry). The bus is the file or pty named by PCAN_USB_DEVICE, one frame a line in
// candump form (5F0#0102030405060708): Init fails when it cannot be opened, MsgFilter sets the ID
// range Read passes, and Read gives the next frame in range or a "receive queue empty" result. Lines
// added to the file later are picked up; frames that come while the adapter is closed are lost.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace PCANLight
{
    public enum CANResult
    {
        ERR_OK,
        ERR_NO_HARDWARE,
        ERR_RECEIVE_QUEUE_EMPTY
    }

    public enum HardwareType
    {
        USB
    }

    public enum Baudrates
    {
        BAUD_1M
    }

    public enum FramesType
    {
        INIT_TYPE_ST
    }

    public enum MsgTypes : byte
    {
        MSGTYPE_STANDARD
    }

    public class TCLightMsg
    {
        public uint ID;
        public byte Len;
        public MsgTypes MsgType;
        public byte[] Data = new byte[8];
    }

    public static class CANLight
    {
        private static readonly Queue<TCLightMsg> received = new Queue<TCLightMsg>();
        private static string busPath;
        private static bool open;
        private static uint filterFrom = 0;
        private static uint filterTo = 0x7FF;

        private static string device()
        {
            string path = Environment.GetEnvironmentVariable("PCAN_USB_DEVICE");
            return (!String.IsNullOrEmpty(path) && File.Exists(path)) ? path : null;
        }

        public static CANResult VersionInfo(HardwareType hardware, out string version)
        {
            version = "PCAN_USB stand-in on " + device();
            return device() != null ? CANResult.ERR_OK : CANResult.ERR_NO_HARDWARE;
        }

        public static CANResult Init(HardwareType hardware, Baudrates baudrate, FramesType framesType)
        {
            string path = device();
            if (path == null)
                return CANResult.ERR_NO_HARDWARE;
            lock (received)
            {
                if (busPath == null)
                {
                    busPath = path;
                    new Thread(listen) { IsBackground = true }.Start();
                }
                received.Clear();
                filterFrom = 0;
                filterTo = 0x7FF;
                open = true;
            }
            return CANResult.ERR_OK;
        }

        public static CANResult MsgFilter(HardwareType hardware, uint from, uint to, MsgTypes msgType)
        {
            lock (received)
            {
                filterFrom = from;
                filterTo = to;
            }
            return CANResult.ERR_OK;
        }

        public static CANResult Read(HardwareType hardware, out TCLightMsg msg)
        {
            lock (received)
            {
                while (received.Count > 0)
                {
                    msg = received.Dequeue();
                    if (msg.ID >= filterFrom && msg.ID <= filterTo)
                        return CANResult.ERR_OK;
                }
            }
            msg = new TCLightMsg();
            return CANResult.ERR_RECEIVE_QUEUE_EMPTY;
        }

        public static CANResult ResetClient(HardwareType hardware)
        {
            lock (received)
                received.Clear();
            return CANResult.ERR_OK;
        }

        public static CANResult Close(HardwareType hardware)
        {
            lock (received)
            {
                open = false;
                received.Clear();
            }
            return CANResult.ERR_OK;
        }

        /// <summary>Reads the bus for as long as the program runs, like a tail of the file.</summary>
        private static void listen()
        {
            using (StreamReader bus = new StreamReader(new FileStream(busPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string pending = "";
                while (true)
                {
                    int c = bus.Read();
                    if (c < 0)
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    if (c != '\n')
                    {
                        pending += (char)c;
                        continue;
                    }
                    TCLightMsg msg = parse(pending.Trim());
                    pending = "";
                    lock (received)
                        if (open && msg != null)
                            received.Enqueue(msg);
                }
            }
        }

        private static TCLightMsg parse(string line)
        {
            string[] parts = line.Split('#');
            if (parts.Length != 2 || parts[1].Length % 2 != 0 || parts[1].Length > 16)
                return null;
            TCLightMsg msg = new TCLightMsg();
            if (!uint.TryParse(parts[0], NumberStyles.HexNumber, null, out msg.ID))
                return null;
            msg.Len = (byte)(parts[1].Length / 2);
            for (int i = 0; i < msg.Len; i++)
                if (!byte.TryParse(parts[1].Substring(i * 2, 2), NumberStyles.HexNumber, null, out msg.Data[i]))
                    return null;
            return msg;
        }
    }
}
