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

        public const int TCP_SERVER_VERBOSE_MODE_VALUE_COMMAND = 12;  // Do not change
        public const int TCP_SERVER_VERBOSE_MODE_VALUE_VERSION = 0;  // Do not change
        public const int TCP_SERVER_VERBOSE_MODE_VALUE_LENGTH = 12;  // Do not change

        public const int TCP_SERVER_STATUS_REQUEST_VALUE_COMMAND = 13;  // Do not change
        public const int TCP_SERVER_STATUS_REQUEST_VALUE_VERSION = 0;  // Do not change
        public const int TCP_SERVER_STATUS_REQUEST_VALUE_LENGTH = 8;  // Do not change

        public const int TCP_SERVER_STATUS_REPLY_VALUE_COMMAND = 14;  // Do not change
        public const int TCP_SERVER_STATUS_REPLY_VALUE_VERSION = 0;  // Do not change
        public const int TCP_SERVER_STATUS_REPLY_VALUE_LENGTH = 28; // Do not change

        public const int TCP_SERVER_KILL_SERVER_VALUE_COMMAND = 15;  // Do not change
        public const int TCP_SERVER_KILL_SERVER_VALUE_VERSION = 0;  // Do not change
        public const int TCP_SERVER_KILL_SERVER_VALUE_LENGTH = 8; // Do not change

        public static void processVerboseCommand(byte[] rxBuffer)
        {
            // Decode packet
            DynoServer.logger.VerboseMode = (uint)IPAddress.NetworkToHostOrder(System.BitConverter.ToInt32(rxBuffer, TCP_SERVER_MSG_POSITION_MESSAGE));
            DynoServer.logger.setLogDirectory();
        }


        public static byte[] processStatusCommand()
        {
            byte[] dataGram;

            byte[] forCast;
            byte[] dataMessage = new byte[TCP_SERVER_STATUS_REPLY_VALUE_LENGTH];

            // metaData
            forCast = BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)dataMessage.Length));
            dataMessage[0] = forCast[0];
            dataMessage[1] = forCast[1];
            forCast = BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder((int)ServerCommands.TCP_SERVER_STATUS_REPLY_VALUE_COMMAND));
            dataMessage[2] = forCast[0];
            dataMessage[3] = forCast[1];
            dataMessage[4] = forCast[2];
            dataMessage[5] = forCast[3];
            forCast = BitConverter.GetBytes((ushort)IPAddress.HostToNetworkOrder((short)ServerCommands.TCP_SERVER_STATUS_REPLY_VALUE_VERSION));
            dataMessage[6] = forCast[0];
            dataMessage[7] = forCast[1];
            
            // server state info
            dataMessage[8] = 1; // 1==Running 0==Terminating
            dataMessage[9] = 0; // Unused
            dataMessage[10] = 12; // char count of server name-Fixed!

            // Get the current server state...
            forCast = BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder((int)DynoServerCore.serverConnections_ConsumerCount));
            dataMessage[11] = forCast[0];
            dataMessage[12] = forCast[1];
            dataMessage[13] = forCast[2];
            dataMessage[14] = forCast[3];
            forCast = BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder((int)DynoServerCore.serverConnections_ProducerCount));
            dataMessage[15] = forCast[0];
            dataMessage[16] = forCast[1];
            dataMessage[17] = forCast[2];
            dataMessage[18] = forCast[3];
            forCast = BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder((int)DynoServerCore.getRegistrationCount()));
            dataMessage[19] = forCast[0];
            dataMessage[20] = forCast[1];
            dataMessage[21] = forCast[2];
            dataMessage[22] = forCast[3];
            forCast = BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder((int)DynoServerCore.getServerConnectionCount()));
            dataMessage[23] = forCast[0];
            dataMessage[24] = forCast[1];
            dataMessage[25] = forCast[2];
            dataMessage[26] = forCast[3];

            dataGram = dataMessage;

            return dataGram;
        }
    }
}
