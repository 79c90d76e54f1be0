/*
 * Decodes command packets from the server and acts on two of them: a verbose-mode change for the
 * logger, and a status request that it answers with a reply packet. checkForServerCommand reads
 * the big-endian header, chooses a handler by command number, and calls it only when the version
 * and declared length both match that command's constants. processVerboseCommand stores the new
 * logger mode and then calls setLogDirectory. processStatusCommand builds a 15-byte reply holding
 * the version bytes and the USB error count, and writes it straight to the network connection.
 */
using System;
using System.Net;

namespace DynoClientUSB
{
    static class ServerCommands
    {
        /// <summary>
        /// Byte offsets shared by every packet in both directions; the payload always starts at 8,
        /// right after the 8-byte header.
        /// </summary>
        public const int TCP_SERVER_MSG_POSITION_LENGTH = 0;
        public const int TCP_SERVER_MSG_POSITION_COMMAND = 2;
        public const int TCP_SERVER_MSG_POSITION_VERSION = 6;
        public const int TCP_SERVER_MSG_POSITION_MESSAGE = 8;

        /// <summary>
        /// Length 12 is the 8-byte header plus the 4-byte mode value that processVerboseCommand
        /// reads at offset 8.
        /// </summary>
        public const int TCP_SERVER_VERBOSE_MODE_VALUE_COMMAND = 9;
        public const int TCP_SERVER_VERBOSE_MODE_VALUE_VERSION = 0;
        public const int TCP_SERVER_VERBOSE_MODE_VALUE_LENGTH = 12;

        /// <summary>
        /// Length 8 means the request is a bare header with no payload.
        /// </summary>
        public const int TCP_SERVER_STATUS_REQUEST_VALUE_COMMAND = 10;
        public const int TCP_SERVER_STATUS_REQUEST_VALUE_VERSION = 0;
        public const int TCP_SERVER_STATUS_REQUEST_VALUE_LENGTH = 8;

        public const int TCP_SERVER_STATUS_REPLY_VALUE_COMMAND = 11;
        public const int TCP_SERVER_STATUS_REPLY_VALUE_VERSION = 0;
        public const int TCP_SERVER_STATUS_REPLY_VALUE_LENGTH = 15;

        /// <summary>
        /// Header: length at 0 (2 bytes), command at 2 (4 bytes), version at 6 (2 bytes), all
        /// big-endian. Unknown commands, versions or lengths are ignored.
        /// </summary>
        public static void checkForServerCommand(byte[] rxBuffer)
        {
            // BitConverter reads in host order, so NetworkToHostOrder swaps the big-endian field
            // on a little-endian machine; the buffer must hold at least 8 bytes or these reads
            // throw ArgumentException.
            UInt32 command = (UInt32)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(rxBuffer, ServerCommands.TCP_SERVER_MSG_POSITION_COMMAND));
            UInt16 version = (UInt16)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rxBuffer, ServerCommands.TCP_SERVER_MSG_POSITION_VERSION));
            UInt16 length = (UInt16)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rxBuffer, ServerCommands.TCP_SERVER_MSG_POSITION_LENGTH));
            switch (command)
            {
                case TCP_SERVER_VERBOSE_MODE_VALUE_COMMAND:
                    // A packet whose version or declared length differs is dropped with no reply
                    // or error count, as is any command number with no case here.
                    if (version == TCP_SERVER_VERBOSE_MODE_VALUE_VERSION && length == TCP_SERVER_VERBOSE_MODE_VALUE_LENGTH)
                        processVerboseCommand(rxBuffer);
                break;
                case TCP_SERVER_STATUS_REQUEST_VALUE_COMMAND:
                    if (version == TCP_SERVER_STATUS_REQUEST_VALUE_VERSION && length == TCP_SERVER_STATUS_REQUEST_VALUE_LENGTH)
                        processStatusCommand(rxBuffer);
                break;
            }
        }

        private static void processVerboseCommand(byte[] rxBuffer)
        {
            // Replaces the whole mode with the 32-bit value at offset 8, so a DeleteLogOnStartUp
            // bit in it wipes the logs right away.
            DynoClientUSB.logger.VerboseMode = (UInt32)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(rxBuffer, ServerCommands.TCP_SERVER_MSG_POSITION_MESSAGE));
            // Runs after the new mode is stored, so it works from that mode.
            DynoClientUSB.logger.setLogDirectory();
        }

        /// <summary>
        /// 15-byte reply: 8-byte header, three version bytes at 8–10, then the big-endian USB
        /// error count at 11–14.
        /// </summary>
        private static void processStatusCommand(byte[] rxBuffer)
        {
            byte[] newBuffer;
            //target data header to describe how to reply
            //Msg: 2 bytes=Length, 4 bytes=ReplyCommand, 2 bytes=Version; 
            byte[] Data = new byte[ServerCommands.TCP_SERVER_STATUS_REPLY_VALUE_LENGTH];

            // The length field is the reply's own size: 15 becomes the bytes 00 0F.
            newBuffer = BitConverter.GetBytes((UInt16)IPAddress.HostToNetworkOrder((Int16)Data.Length));
            Data[TCP_SERVER_MSG_POSITION_LENGTH + 0] = newBuffer[0];
            Data[TCP_SERVER_MSG_POSITION_LENGTH + 1] = newBuffer[1];

            // Reply command 11 goes out as 00 00 00 0B.
            newBuffer = BitConverter.GetBytes((UInt32)IPAddress.HostToNetworkOrder(TCP_SERVER_STATUS_REPLY_VALUE_COMMAND));
            Data[TCP_SERVER_MSG_POSITION_COMMAND + 0] = newBuffer[0];
            Data[TCP_SERVER_MSG_POSITION_COMMAND + 1] = newBuffer[1];
            Data[TCP_SERVER_MSG_POSITION_COMMAND + 2] = newBuffer[2];
            Data[TCP_SERVER_MSG_POSITION_COMMAND + 3] = newBuffer[3];

            newBuffer = BitConverter.GetBytes((UInt16)IPAddress.HostToNetworkOrder((Int16)TCP_SERVER_STATUS_REPLY_VALUE_VERSION));
            Data[TCP_SERVER_MSG_POSITION_VERSION + 0] = newBuffer[0];
            Data[TCP_SERVER_MSG_POSITION_VERSION + 1] = newBuffer[1];

            Data[8] = VersionControl.versionMajor;
            Data[9] = VersionControl.versionMinor;
            Data[10] = VersionControl.versionSub;

            // The error counter is written big-endian, so a count of 2 appears as 00 00 00 02 in
            // bytes 11–14.
            newBuffer = BitConverter.GetBytes((UInt32)IPAddress.HostToNetworkOrder(DynoClientUSB.DEBUG_USBErrors));
            Data[11] = newBuffer[0];
            Data[12] = newBuffer[1];
            Data[13] = newBuffer[2];
            Data[14] = newBuffer[3];

            // The reply goes out as soon as it is built; nothing is returned to
            // checkForServerCommand.
            DynoClientUSB.connectionNetwork.writeConnection(Data);
        }
    }
}
