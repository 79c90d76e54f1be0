/*
 * Reads command messages from the dyno server and acts on two of them: a verbose-mode setting for
 * the logger, and a status request that gets a fixed-layout reply. Every message starts with a
 * big-endian header: a 2-byte length at offset 0, a 4-byte command at 2, a 2-byte version at 6 and
 * the payload from 8. checkForServerCommand decodes the header and dispatches only when command,
 * version and length all match; any other message is ignored.
 */
using System;
using System.Net;
using System.Text;

namespace DynoClientECU
{
    static class ServerCommands
    {
        public const int TCP_SERVER_MSG_POSITION_LENGTH = 0;
        public const int TCP_SERVER_MSG_POSITION_COMMAND = 2;
        public const int TCP_SERVER_MSG_POSITION_VERSION = 6;
        public const int TCP_SERVER_MSG_POSITION_MESSAGE = 8;

        public const int TCP_SERVER_STD_DATA_TRANSFER_VALUE_COMMAND = 0x8;
        public const int TCP_SERVER_STD_DATA_TRANSFER_VALUE_VERSION = 0x0;
        public const int TCP_SERVER_STD_DATA_TRANSFER_VALUE_LENGTH  = 16;
        public const int TCP_SERVER_STD_DATA_TRANSFER_SIZE_HEADER   = 8;

        public const int TCP_SERVER_VERBOSE_MODE_VALUE_COMMAND = 0x9;
        public const int TCP_SERVER_VERBOSE_MODE_VALUE_VERSION = 0x0;
        public const int TCP_SERVER_VERBOSE_MODE_VALUE_LENGTH = 12;

        public const int TCP_SERVER_STATUS_REQUEST_VALUE_COMMAND = 0xA;
        public const int TCP_SERVER_STATUS_REQUEST_VALUE_VERSION = 0x0;
        public const int TCP_SERVER_STATUS_REQUEST_VALUE_LENGTH = 8;

        public const int TCP_SERVER_STATUS_REPLY_VALUE_COMMAND = 0xB;
        public const int TCP_SERVER_STATUS_REPLY_VALUE_VERSION = 0x0;
        public const int TCP_SERVER_STATUS_REPLY_VALUE_LENGTH = 15;


        /// <summary>
        /// The buffer needs at least 8 bytes for the header reads, or BitConverter throws. Example:
        /// 00 0C 00 00 00 09 00 00 00 00 00 02 decodes as length 12, command 9 and version 0, and
        /// sets verbose mode 2.
        /// </summary>
        public static void checkForServerCommand(byte[] rxBuffer)
        {
            uint cmd = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(rxBuffer, TCP_SERVER_MSG_POSITION_COMMAND));
            ushort vsn = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rxBuffer, TCP_SERVER_MSG_POSITION_VERSION));
            ushort len = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rxBuffer, TCP_SERVER_MSG_POSITION_LENGTH));

            switch (cmd)
            {
                case TCP_SERVER_VERBOSE_MODE_VALUE_COMMAND:
                    if (vsn == TCP_SERVER_VERBOSE_MODE_VALUE_VERSION 
                        && len == TCP_SERVER_VERBOSE_MODE_VALUE_LENGTH)
                        processVerboseCommand(rxBuffer);
                    break;
                case TCP_SERVER_STATUS_REQUEST_VALUE_COMMAND:
                    if (vsn == TCP_SERVER_STATUS_REQUEST_VALUE_VERSION
                        && len == TCP_SERVER_STATUS_REQUEST_VALUE_LENGTH)
                        processStatusCommand(rxBuffer);
                    break;
            }
        }
        static void processVerboseCommand(byte[] rxBuffer)
        {

            // The 4-byte big-endian value at offset 8 becomes the logger's verbose mode, and the
            // log directory is set again after the change.
            DynoClientECU.logger.VerboseMode = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(rxBuffer, TCP_SERVER_MSG_POSITION_MESSAGE));
            DynoClientECU.logger.setLogDirectory();
        }
        static void processStatusCommand(byte[] rxBuffer)
        {
            byte[] txArray;

            // The 15-byte reply holds length 15, command 0xB, version 0, three status bytes at 8
            // to 10 and the USB error count in bytes 11 to 14, each multi-byte field most
            // significant byte first.
            byte[] value = new byte[TCP_SERVER_STATUS_REPLY_VALUE_LENGTH];

            // 0 - length

            //2 - command
            txArray = BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)value.Length));
            value[TCP_SERVER_MSG_POSITION_LENGTH + 0] = txArray[0];
            value[TCP_SERVER_MSG_POSITION_LENGTH + 1] = txArray[1];

            // HostToNetworkOrder reorders the int in memory, so GetBytes returns its bytes
            // big-endian: 0xB becomes 00 00 00 0B.
            txArray = BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder(TCP_SERVER_STATUS_REPLY_VALUE_COMMAND));
            value[TCP_SERVER_MSG_POSITION_COMMAND + 0] = txArray[0];
            value[TCP_SERVER_MSG_POSITION_COMMAND + 1] = txArray[1];
            value[TCP_SERVER_MSG_POSITION_COMMAND + 2] = txArray[2];
            value[TCP_SERVER_MSG_POSITION_COMMAND + 3] = txArray[3];

            txArray = BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)TCP_SERVER_STATUS_REPLY_VALUE_VERSION));
            value[TCP_SERVER_MSG_POSITION_VERSION + 0] = txArray[0];
            value[TCP_SERVER_MSG_POSITION_VERSION + 1] = txArray[1];
            //8 - ECU Version Index
            value[8] = 0x1; // not yet used

            value[9] = 0x1; // not yet used

            value[0xA] = 0x1; // yet to have a way to determing whether we are connected to the ECU.

            txArray = BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder(DynoClientECU.DEBUG_USBErrors));
            value[0xB] = txArray[0];
            value[0xc] = txArray[1];
            value[0xd] = txArray[2];
            value[0xe] = txArray[3];
            // Locks the same connection object as sendECUChannel, so the reply and the channel
            // packets are written one at a time.
            lock (DynoClientECU.connectionNetwork)
            {
                DynoClientECU.connectionNetwork.writeConnection(value);
            }

        }
    }
}
