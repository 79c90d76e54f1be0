/*
 * Holds the server's packet layout and command numbers and builds the two payloads it handles: a
 * verbose-mode change and a status reply. The header layout matches the USB client's, but the
 * command numbers differ (12–15 here, 9–11 there), so both sides are matched only through their
 * own constants. processVerboseCommand does no header checks of its own; the caller chooses it.
 * processStatusCommand does not send anything: it returns a 28-byte buffer filled from
 * DynoServerCore's counters at the moment of the call.
 */
using System;
using System.Net;

namespace DynoServer
{
    static class ServerCommands
    {
        // Common command message values used by the command line and registration.
        
        // Offsets within the TCP command data packets - per connection--(enetity ID)
        public const int TCP_SERVER_MSG_POSITION_LENGTH = 0;
        public const int TCP_SERVER_MSG_POSITION_COMMAND = 2;
        public const int TCP_SERVER_MSG_POSITION_VERSION = 6;
        public const int TCP_SERVER_MSG_POSITION_MESSAGE = 8;

        /// <summary>
        /// 12 bytes: the 8-byte header plus the 4-byte mode value read at
        /// TCP_SERVER_MSG_POSITION_MESSAGE.
        /// </summary>
        public const int TCP_SERVER_VERBOSE_MODE_VALUE_COMMAND = 12;  // Do not change
        public const int TCP_SERVER_VERBOSE_MODE_VALUE_VERSION = 0;  // Do not change
        public const int TCP_SERVER_VERBOSE_MODE_VALUE_LENGTH = 12;  // Do not change

        /// <summary>
        /// 8 bytes: a header with no payload.
        /// </summary>
        public const int TCP_SERVER_STATUS_REQUEST_VALUE_COMMAND = 13;  // Do not change
        public const int TCP_SERVER_STATUS_REQUEST_VALUE_VERSION = 0;  // Do not change
        public const int TCP_SERVER_STATUS_REQUEST_VALUE_LENGTH = 8;  // Do not change

        /// <summary>
        /// 28 bytes: 8-byte header, three state bytes at 8–10, four big-endian 4-byte counts at
        /// 11–26, and byte 27 left at zero.
        /// </summary>
        public const int TCP_SERVER_STATUS_REPLY_VALUE_COMMAND = 14;  // Do not change
        public const int TCP_SERVER_STATUS_REPLY_VALUE_VERSION = 0;  // Do not change
        public const int TCP_SERVER_STATUS_REPLY_VALUE_LENGTH = 28; // Do not change

        /// <summary>
        /// A kill request is also a bare 8-byte header.
        /// </summary>
        public const int TCP_SERVER_KILL_SERVER_VALUE_COMMAND = 15;  // Do not change
        public const int TCP_SERVER_KILL_SERVER_VALUE_VERSION = 0;  // Do not change
        public const int TCP_SERVER_KILL_SERVER_VALUE_LENGTH = 8; // Do not change

        /// <summary>
        /// Expects at least 12 bytes in rxBuffer, because it reads the 4-byte mode at offset 8
        /// without checking the packet's length or version.
        /// </summary>
        public static void processVerboseCommand(byte[] rxBuffer)
        {
            // Decode packet
            DynoServer.logger.VerboseMode = (uint)IPAddress.NetworkToHostOrder(System.BitConverter.ToInt32(rxBuffer, TCP_SERVER_MSG_POSITION_MESSAGE));
            // Runs after the new mode is stored, so it works from that mode.
            DynoServer.logger.setLogDirectory();
        }


        public static byte[] processStatusCommand()
        {
            byte[] netBytes;
            byte[] dataMessage = new byte[TCP_SERVER_STATUS_REPLY_VALUE_LENGTH];

            // metaData
            netBytes = BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)dataMessage.Length));
            dataMessage[TCP_SERVER_MSG_POSITION_LENGTH + 0] = netBytes[0];
            dataMessage[TCP_SERVER_MSG_POSITION_LENGTH + 1] = netBytes[1];
            netBytes = BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder(TCP_SERVER_STATUS_REPLY_VALUE_COMMAND));
            dataMessage[TCP_SERVER_MSG_POSITION_COMMAND + 0] = netBytes[0];
            dataMessage[TCP_SERVER_MSG_POSITION_COMMAND + 1] = netBytes[1];
            dataMessage[TCP_SERVER_MSG_POSITION_COMMAND + 2] = netBytes[2];
            dataMessage[TCP_SERVER_MSG_POSITION_COMMAND + 3] = netBytes[3];
            netBytes = BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)TCP_SERVER_STATUS_REPLY_VALUE_VERSION));
            dataMessage[TCP_SERVER_MSG_POSITION_VERSION + 0] = netBytes[0];
            dataMessage[TCP_SERVER_MSG_POSITION_VERSION + 1] = netBytes[1];
            
            // server state info
            dataMessage[8] = 1; // 1==Running 0==Terminating
            dataMessage[9] = 0; // Unused
            dataMessage[10] = 12; // char count of server name-Fixed!

            // Get the current server state...
            netBytes = BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder(DynoServerCore.serverConnections_ConsumerCount));
            dataMessage[11] = netBytes[0];
            dataMessage[12] = netBytes[1];
            dataMessage[13] = netBytes[2];
            dataMessage[14] = netBytes[3];
            // Producer count in bytes 15–18.
            netBytes = BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder(DynoServerCore.serverConnections_ProducerCount));
            dataMessage[15] = netBytes[0];
            dataMessage[16] = netBytes[1];
            dataMessage[17] = netBytes[2];
            dataMessage[18] = netBytes[3];
            // Registration count in bytes 19–22.
            netBytes = BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder(DynoServerCore.getRegistrationCount()));
            dataMessage[19] = netBytes[0];
            dataMessage[20] = netBytes[1];
            dataMessage[21] = netBytes[2];
            dataMessage[22] = netBytes[3];
            // Server connection count in bytes 23–26.
            netBytes = BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder(DynoServerCore.getServerConnectionCount()));
            dataMessage[23] = netBytes[0];
            dataMessage[24] = netBytes[1];
            dataMessage[25] = netBytes[2];
            dataMessage[26] = netBytes[3];

            // Byte 27 is never written, so it keeps the zero that new byte arrays start with.
            return dataMessage;
        }
    }
}
