/*
 * Implements the USB device interface with the PCANLight library, addressing HardwareType.USB in
 * every call. Open starts the bus at 1 Mbit/s with standard frames and sets handle to 1.
 * applyMsgFilter, Close and clearError refuse to act while handle is 0. Read copies one received
 * message into a CANUSB_Packet.
 */
using System;
using PCANLight;

namespace DynoClientECU
{
    class USBDeviceGridConnect : USBDeviceBase
    {
        public const int DEVICE_NUMBER_GRIDCONNECT = 2;
        
        // Functions for class USBDevice:
        public USBDeviceGridConnect()
        {
            this.deviceName = "";
            this.deviceVersion = "";
            this.serialNumber = "";
            this.handle = 0;
            this.deviceNumber = DEVICE_NUMBER_GRIDCONNECT;
            return;
        }

        public override bool Inventory()
        {
            bool success = ReadVersionNumber();
            if (success)
            {
                // The device name is the version text up to its first space; a version with no
                // space becomes the whole name.
                deviceName = deviceVersion.Split(' ')[0];
            }
            return success;
        }

        public override bool ReadSerialNumber()
        {
            serialNumber = "PCAN_USB 2.48.16.0";
            return(true);
        }

        public override bool ReadVersionNumber()
        {
             string version;
             CANResult result = CANLight.VersionInfo(HardwareType.USB, out version);

             if (CANResult.ERR_OK == result)
            {
                deviceVersion = version;
                return (true);
            }
            return (false);
        }

        public override bool Open()
        {
            CANResult result = CANLight.Init(HardwareType.USB,
                            Baudrates.BAUD_1M, FramesType.INIT_TYPE_ST);
            if (result == CANResult.ERR_OK)
            {
                handle = 1; //represent the port number - a concept
                return (true);
            }
            return (false);
        }

        public override bool applyMsgFilter(uint min, uint max)
        {
            if (handle == 0) return (false);

            // MSGTYPE_STANDARD applies the range to standard 11-bit identifiers, matching the
            // INIT_TYPE_ST setup in Open.
            CANResult result = CANLight.MsgFilter(HardwareType.USB, min, max, MsgTypes.MSGTYPE_STANDARD);
            if (result == CANResult.ERR_OK)
            {
                return (true);
            }

            return (false);
        }

        public override bool Close()
        {
            // Handle goes back to 0 only when the library close succeeds, so after a failed close
            // the device still counts as open.
            if (handle == 0) return (false);
            CANResult result = CANLight.Close(HardwareType.USB);
            if (result == CANResult.ERR_OK)
            {
                handle = 0;
                return (true);
            }
            return (false);
        }
        
        public override bool Read(ref CANUSB_Packet canPkt)
        {
            TCLightMsg msg;
            // Does not check handle; on any result other than ERR_OK it returns false and leaves
            // canPkt as passed. All eight data bytes are copied whatever Len says.
            CANResult result = CANLight.Read(HardwareType.USB, out msg);
            if (result == CANResult.ERR_OK)
            {
                canPkt.ID = msg.ID;
                canPkt.Length = msg.Len;
                canPkt.Flags = (byte)msg.MsgType;
                canPkt.Msg.dataA8 = msg.Data[0];
                canPkt.Msg.dataB8 = msg.Data[1];
                canPkt.Msg.dataC8 = msg.Data[2];
                canPkt.Msg.dataD8 = msg.Data[3];
                canPkt.Msg.dataE8 = msg.Data[4];
                canPkt.Msg.dataF8 = msg.Data[5];
                canPkt.Msg.dataG8 = msg.Data[6];
                canPkt.Msg.dataH8 = msg.Data[7];
                return (true);
            }
            return (false);
        }
        public override bool Write(ref CANUSB_Packet canPkt)
        {
            return (false);
        }


        public override bool clearError()
        {
            if (handle != 0)
            {
                // ResetClient is attempted only on an open device; a closed one returns false.
                CANResult result = CANLight.ResetClient(HardwareType.USB);

                if (result == CANResult.ERR_OK)
                {
                    return (true);
                }
            }
            return (false);
        }
    }
}
