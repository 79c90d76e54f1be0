/*
 * Defines the device interface for a USB-to-CAN adapter: identity properties, open and close,
 * reading and writing single CAN packets, and a message ID filter. Each virtual operation here
 * returns false until a subclass overrides it, and setMsgFilter only records a range.
 * USBDeviceGridConnect treats handle 0 as a closed device.
 */
using System.Linq;

namespace DynoClientECU
{
    class USBDeviceBase
    {
        public const string DEFAULT_DEVICE_NAME = "NOT_SET";
        public const string DEFAULT_DEVICE_VERSION = "NOT KNOWN";
        public const int DEFAULT_DEVICE_NUMBER = 0;

        protected string deviceName;
        protected string deviceVersion;
        protected string serialNumber;
        protected int deviceNumber;
        protected uint handle;
        protected uint filterMin;
        protected uint filterMax;

        public USBDeviceBase()
        {
            this.deviceName = DEFAULT_DEVICE_NAME;
            this.deviceVersion = DEFAULT_DEVICE_VERSION;
            this.deviceNumber = DEFAULT_DEVICE_NUMBER;
            this.handle = 0;
            this.filterMin = 0;
            this.filterMax = 0;
        }

        // Functions for class DeviceBase:
        public string DeviceName
        {
            get { return this.deviceName; }
            set { this.deviceName = value; }
        }
        public string DeviceVersion
        {
            get { return this.deviceVersion; }
            set { this.deviceVersion = value; }
        }
        public string SerialNumber
        {
            get { return this.serialNumber; }
            set { this.serialNumber = value; }
        }
        public int DeviceNumber
        {
            get { return this.deviceNumber; }
            set { this.deviceNumber = value; }
        }
        public virtual bool Inventory()
        {
            return (false);
        }
        public virtual bool ReadSerialNumber()
        {
            return (false);
        }
        public virtual bool ReadVersionNumber()
        {
            return (false);
        }
        public virtual bool Open()
        {
            return (false);
        }
        public virtual bool Close()
        {
            return (false);
        }
        public virtual bool Read(ref CANUSB_Packet canPkt)
        {
            return (false);
        }
        public virtual bool Write(ref CANUSB_Packet canPkt)
        {
            return (false);
        }
        public virtual bool clearError()
        {
            return (false);
        }
        public virtual bool applyMsgFilter(uint min, uint max)
        {
            return (false);
        }
        /// <summary>
        /// Only records the range on this object; applyMsgFilter is the call that reaches the
        /// hardware, which is why ProtocolHandler calls both.
        /// </summary>
        public void setMsgFilter(uint from, uint to)
        {
            this.filterMin = from;
            this.filterMax = to;
        }
    }
}
