/*
 * Runs a background thread that keeps a USB serial link to a comms box open through the native
 * FTD2XX library, turns incoming bytes into CAN packets and queues them for other threads. The
 * thread loop calls open() while the shared status field is NotConnected. Once connected, it polls
 * readDirect() about every millisecond and feeds each byte to CAN_Packet.checkForUSBPacket.
 * Finished packets go into RxCANBuffer, which read() and getPktsWaiting() take from under the same
 * lock. write() sends on the caller's thread; a failed write or read drops the handle or status,
 * and the loop then reconnects.
 */
using System;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using STATUS_TYPES = DynoClientUSB.ConnectionBase.STATUS_TYPES;

namespace DynoClientUSB
{
    /// <summary>
    /// The handle, status and receive queue are shared between the driver thread and callers of
    /// read, write and ToString. Only RxCANBuffer is guarded by a lock; the handle and status
    /// fields are read and written without one.
    /// </summary>
    internal class DriverUSB : DriverBase
    {
        /******************************************************************
         * FTD2XX Constants
         ******************************************************************/
        private const uint FT_BAUD_300 = 300;
        private const uint FT_BAUD_600 = 600;
        private const uint FT_BAUD_1200 = 1200;
        private const uint FT_BAUD_2400 = 2400;
        private const uint FT_BAUD_4800 = 4800;
        private const uint FT_BAUD_9600 = 9600;
        private const uint FT_BAUD_14400 = 14400;
        private const uint FT_BAUD_19200 = 19200;
        private const uint FT_BAUD_38400 = 38400;
        private const uint FT_BAUD_57600 = 57600;
        private const uint FT_BAUD_115200 = 115200;
        private const uint FT_BAUD_230400 = 230400;
        private const uint FT_BAUD_460800 = 460800;
        /// <summary>
        /// open() applies this rate along with 8 data bits, 1 stop bit, no parity and RTS/CTS flow
        /// control.
        /// </summary>
        private const uint FT_BAUD_750000 = 750000;
        private const uint FT_BAUD_921600 = 921600;

        private const uint FT_LIST_NUMBER_ONLY = 0x80000000;
        private const uint FT_LIST_BY_INDEX = 0x40000000;
        private const uint FT_LIST_ALL = 0x20000000;

        private const uint FT_OPEN_BY_SERIAL_NUMBER = 1;
        /// <summary>
        /// open() uses this flag with a null-terminated ASCII description, so the first device
        /// whose description matches is opened.
        /// </summary>
        private const uint FT_OPEN_BY_DESCRIPTION = 2;

        private const byte FT_BITS_8 = 8;
        private const byte FT_BITS_7 = 7;
        private const byte FT_BITS_6 = 6;
        private const byte FT_BITS_5 = 5;

        private const byte FT_STOP_BITS_1 = 0;
        private const byte FT_STOP_BITS_1_5 = 1;
        private const byte FT_STOP_BITS_2 = 2;

        private const byte FT_PARITY_NONE = 0;
        private const byte FT_PARITY_ODD = 1;
        private const byte FT_PARITY_EVEN = 2;
        private const byte FT_PARITY_MARK = 3;
        private const byte FT_PARITY_SPACE = 4;

        private const ushort FT_FLOW_NONE = 0x0000;
        /// <summary>
        /// This is the flow-control mode open() applies, with both XON and XOFF characters passed
        /// as zero.
        /// </summary>
        private const ushort FT_FLOW_RTS_CTS = 0x0100;
        private const ushort FT_FLOW_DTR_DSR = 0x0200;
        private const ushort FT_FLOW_XON_XOFF = 0x0400;

        /// <summary>
        /// The purge masks are bit flags. open() ORs them, so 1 | 2 = 3 clears both the receive and
        /// transmit queues.
        /// </summary>
        private const byte FT_PURGE_RX = 1;
        private const byte FT_PURGE_TX = 2;

        private const uint FT_EVENT_RXCHAR = 1;
        private const uint FT_EVENT_MODEM_STATUS = 2;

        /// <summary>
        /// These values must match the native library's status codes in order, because numbering
        /// starts at FT_OK = 0 and each entry after it increments by one. The class only ever tests
        /// a result against FT_OK.
        /// </summary>
        private enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,

            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_OTHER_ERROR
        };

        /***********************************************************
         * FTD2XX.dll imports.
         ***********************************************************/
        [DllImport("FTD2XX.dll")]
        private static extern unsafe FT_STATUS FT_ListDevices(void* pvArg1, void* pvArg2, uint dwFlags);

        /// <summary>
        /// This overload passes the first argument as a plain uint instead of a pointer, so a
        /// caller can pass an index or number without a fixed buffer.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        private static extern unsafe FT_STATUS FT_ListDevices(uint pvArg1, void* pvArg2, uint dwFlags);

        /// <summary>
        /// Device handles are carried as uint throughout. This class treats 0 as "no port open",
        /// and close() resets the handle to it.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_Open(uint uiPort, ref uint ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern unsafe FT_STATUS FT_OpenEx(void* pvArg1, uint dwFlags, ref uint ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_Close(uint ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern unsafe FT_STATUS FT_Read(uint ftHandle, void* lpBuffer, uint dwBytesToRead, ref uint lpdwBytesReturned);

        [DllImport("FTD2XX.dll")]
        private static extern unsafe FT_STATUS FT_Write(uint ftHandle, void* lpBuffer, uint dwBytesToRead, ref uint lpdwBytesWritten);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetBaudRate(uint ftHandle, uint dwBaudRate);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetDataCharacteristics(uint ftHandle, byte uWordLength, byte uStopBits, byte uParity);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetFlowControl(uint ftHandle, ushort usFlowControl, byte uXon, byte uXoff);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetDtr(uint ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_ClrDtr(uint ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetRts(uint ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_ClrRts(uint ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_GetModemStatus(uint ftHandle, ref uint lpdwModemStatus);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetChars(uint ftHandle, byte uEventCh, byte uEventChEn, byte uErrorCh, byte uErrorChEn);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_Purge(uint ftHandle, uint dwMask);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetTimeouts(uint ftHandle, uint dwReadTimeout, uint dwWriteTimeout);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_GetQueueStatus(uint ftHandle, ref uint lpdwAmountInRxQueue);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetBreakOn(uint ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetBreakOff(uint ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_GetStatus(uint ftHandle, ref uint lpdwAmountInRxQueue, ref uint lpdwAmountInTxQueue, ref uint lpdwEventStatus);

        [DllImport("FTD2XX.dll")]
        private static extern unsafe FT_STATUS FT_SetEventNotification(uint ftHandle, uint dwEventMask, void* pvArg);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_ResetDevice(uint ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetDivisor(uint ftHandle, char usDivisor);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_GetLatencyTimer(uint ftHandle, ref byte pucTimer);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetLatencyTimer(uint ftHandle, byte ucTimer);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_GetBitMode(uint ftHandle, ref byte pucMode);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetBitMode(uint ftHandle, byte ucMask, byte ucEnable);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetUSBParameters(uint ftHandle, uint dwInTransferSize, uint dwOutTransferSize);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetResetPipeRetryCount(uint ftHandle, uint dwCount);

        /// <summary>
        /// open() allocates a buffer of this size to receive one device-info node. The serial
        /// number is read from bytes 16 to 31 of that buffer.
        /// </summary>
        private const int FT_DEVICE_INFO_LIST_NODE_SIZE = 100;

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_CreateDeviceInfoList(ref uint numberOfDevices);

        /// <summary>
        /// The library fills nodeList with numberOfDevices node records. open() calls this only
        /// when exactly one device is listed, so a single node buffer is enough.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        private static extern unsafe FT_STATUS FT_GetDeviceInfoList(Byte* nodeList, uint* numberOfDevices);

        /***********************************************************
         * Non FTD2XX Const values.
         ***********************************************************/
        private const int USB_RX_BLOCK_SIZE = 8 * 1024;

        /******************************************************
         * Non FTD2XX instance data.
         ******************************************************/
        string serialNumber_CommsBox;
        /// <summary>
        /// This handle is nonzero only between a successful FT_OpenEx and the next close().
        /// write(), readDirect() and open() all test it for zero before touching the device.
        /// </summary>
        private uint USB_PortHandle = 0;
        /// <summary>
        /// open() sets this flag once a device is fully opened and identified. A later failed open
        /// uses it to raise DynoClientUSB.ResetNetworkConnection a second time, and then clears it
        /// so the raise happens once per lost connection.
        /// </summary>
        private bool resetNetworkOnClose = false;

        /// <summary>
        /// The serial number starts empty, and the thread is only wrapped here. The driver loop
        /// does not start until something outside this class runs driverThread.
        /// </summary>
        public DriverUSB()
        {
            this.serialNumber_CommsBox = "";
            this.driverThread = new ThreadControl("driverThread->USB", new ThreadControl.threadDelegate(this.driverThreadFunc));
        }

        /*************************************************************
         * ToString()
         * Returns the serialNumber_CommsBox of the connection.
         *************************************************************/
        public override string ToString()
        {
            // The serial number is reported only while status is Connected. After a disconnect it
            // may still hold the last box's value, so it is hidden behind an empty string.
            if (this.status == STATUS_TYPES.Connected)
            {
                return serialNumber_CommsBox;
            }
            else
            {
                return "";
            }
        }

        /********************************************************
         * read(ref packet)
         * External thread interface to read buffered packet 
         * received from USB port. Thread safe.
         * return true + packet on valid packet read,
         *        false  packet on no packet available.
         ********************************************************/
        public override bool read(ref CAN_Packet packet)
        {
            try
            {
                // The queue is shared with the driver thread, which enqueues under the same lock.
                // Without the lock, Count and Dequeue could see a half-updated queue.
                lock (this.RxCANBuffer)
                {
                    if (this.RxCANBuffer.Count > 0)
                    {
                        packet = this.RxCANBuffer.Dequeue();
                        // When the queue is empty, packet is left exactly as the caller passed it
                        // and the method returns false.
                        return (true);
                    }
                }
            }
            catch (Exception ex)
            {
                DynoClientUSB.logger.TYPE_Error("USB read failed." + "," + ex.ToString().Replace(',', '-'));
            }
            return (false);
        }

        /******************************************************
         * write(txBuffer, txLength)
         * Writes a buffer to USB.
         ******************************************************/
        public override void write(byte[] txBuffer, int txLength)
        {
            try
            {
                if (USB_PortHandle != 0)
                {
                    // writeLength is the number of bytes still unsent, and txed is the offset
                    // already sent. Both are uint, so the pointer arithmetic on ptBuffer stays in
                    // bytes.
                    uint writeLength = (uint)txLength;
                    uint bytesWritten = 0, txed = 0;
                    // This is a limit on loop passes, not milliseconds. Each FT_Write call uses
                    // one pass, and a native error forces the counter to 0 to signal failure.
                    int writeTimeout = 1000;

                    unsafe
                    {
                        fixed (byte* ptBuffer = txBuffer)
                        {
                            do
                            {
                                // FT_Write may send fewer bytes than asked. For a 20-byte buffer,
                                // if the first call writes 12, txed becomes 12 and writeLength
                                // becomes 8, and the next pass resumes at ptBuffer + 12.
                                if (FT_Write(USB_PortHandle, ptBuffer + txed, writeLength, ref bytesWritten) !=
                                    FT_STATUS.FT_OK)
                                {
                                    writeTimeout = 0;
                                    break;
                                }

                                txed += bytesWritten;
                                writeLength -= bytesWritten;
                                writeTimeout--;
                            } while ((txLength > txed) && writeTimeout != 0);
                        }
                    }

                    // Zero means either a native write error or 1000 passes without sending every
                    // byte. Both cases are treated as a lost port.
                    if (writeTimeout == 0)
                    {
                        /********************************************
                         * Error if failed to write buffer.
                         ********************************************/
                        DynoClientUSB.logger.TYPE_Status("... FAILED -> Resetting USB port.");
                        // close() only zeroes the handle and does not change status. The next
                        // readDirect() on the driver thread sees handle 0, sets status to
                        // NotConnected, and the loop then reopens the port.
                        close();
                    }
                    else
                    {
                        DynoClientUSB.DEBUG_USB_Tx++;
                        // Only successful, complete writes are counted and logged. The log
                        // receives txLength bytes of txBuffer.
                        DynoClientUSB.logger.TYPE_DataLog("USB Txed.csv", txBuffer, txLength);
                    }
                }
            }
            catch (Exception ex)
            {
                DynoClientUSB.logger.TYPE_Error("USB write failed." + "," + ex.ToString().Replace(',', '-'));
            }
        }

        /// <summary>
        /// Returns a snapshot of the queue length, taken under the receive lock. The count can
        /// change as soon as the lock is released, so a following read() may still find the queue
        /// empty. On an exception it returns 0.
        /// </summary>
        public int getPktsWaiting()
        {
            int pktsWaiting = 0;

            try
            {
                lock (this.RxCANBuffer)
                {
                    pktsWaiting = this.RxCANBuffer.Count;
                }
            }
            catch (Exception ex)
            {
                DynoClientUSB.logger.TYPE_Error("USB getPktsWaiting failed." + "," + ex.ToString().Replace(',', '-'));
            }

            return (pktsWaiting);
        }

        /**********************************************************************
         * driverThreadFunc()
         * The driver thread.
         **********************************************************************/
        protected override void driverThreadFunc()
        {
            try
            {
                CAN_Packet pkt;
                uint numRxed;
                byte[] rxBuffer;
                int i;

                this.driverThread.ThreadStatus = ThreadControl.THREAD_STATUS.Running;

                // Packets left over from an earlier run of the thread are discarded before any new
                // data is parsed.
                lock (this.RxCANBuffer)
                {
                    this.RxCANBuffer.Clear();
                }

                numRxed = 0;
                // The buffer is allocated once and reused on every pass. readDirect() caps each
                // read at its length of 8192 bytes, so anything beyond that stays in the device
                // queue for the next pass.
                rxBuffer = new byte[USB_RX_BLOCK_SIZE];
                // This single packet object carries the parser's partial state across calls and
                // across reads. A packet split between two reads is still assembled correctly.
                pkt = new CAN_Packet();

                // The loop only ends when another thread sets RequestToTerminated, or when an
                // exception escapes into the catch below.
                while (!(this.driverThread.ThreadStatus == ThreadControl.THREAD_STATUS.RequestToTerminated))
                {
                    /*************************************************
                     * If disconnected try opening a connection.
                     *************************************************/
                    if (this.status == STATUS_TYPES.NotConnected)
                    {
                        DynoClientUSB.logger.TYPE_Status("Attempting connection to USB port ...");
                        // open() returns Connected only after the device opens and its serial
                        // number is read. Any other outcome leaves status NotConnected, so the
                        // next pass tries again.
                        this.status = open();

                        if (this.status == STATUS_TYPES.Connected)
                        {
                            DynoClientUSB.logger.TYPE_Status("... SUCCESS -> Connected to USB port.");
                        }
                        else
                        {
                            DynoClientUSB.logger.TYPE_Status("... FAILED -> USB port not found.");
                            // After a failed open, the loop waits half a second so that retries
                            // don't spin when no box is attached.
                            Thread.Sleep(500);
                        }
                    }

                    /*************************************************
                     * When connected
                     *   handle receiving data.
                     *************************************************/
                    else
                    {
                        /*************************************************
                         * Checking USB Rx buffer once every millisecond.
                         *************************************************/
                        numRxed = this.readDirect(ref rxBuffer);
                        // numRxed is the count readDirect() actually returned, which is 0 after an
                        // error or when nothing is queued. Bytes past that index are stale and
                        // must not be parsed.
                        for (i = 0; i < numRxed; i++)
                        {
                            // The checker consumes one byte at a time and updates pkt. It reports
                            // CAN_PACKET_FOUND only on the byte that completes a packet.
                            if (CAN_Packet.checkForUSBPacket(ref pkt, rxBuffer[i]) == CAN_Packet.CAN_PKT_CHECKER_STATUS.CAN_PACKET_FOUND)
                            {
                                lock (this.RxCANBuffer)
                                {
                                    // A copy is queued because pkt is reused for the next packet.
                                    // Queuing pkt itself would let later bytes overwrite a packet
                                    // that a reader has not taken yet.
                                    this.RxCANBuffer.Enqueue(new CAN_Packet(pkt));
                                }
                                DynoClientUSB.DEBUG_USB_Rx++;
                                // Exactly 8 bytes of the packet data are logged, whatever the
                                // packet's own length field says.
                                DynoClientUSB.logger.TYPE_DataLog("USB Rxed.csv", pkt.Data, 8);
                            }
                        }

                        // The 1 ms sleep sets the polling rate and gives up the CPU between reads.
                        Thread.Sleep(1);
                    }
                }
            }
            catch (Exception ex)
            {
                DynoClientUSB.logger.TYPE_Error("USB driverThreadFunc failed." + "," + ex.ToString().Replace(',', '-'));
            }

            // Cleanup runs whether the loop ended on request or by an exception. The port is
            // closed and the queue emptied before Terminated is published.
            this.close();

            lock (this.RxCANBuffer)
            {
                this.RxCANBuffer.Clear();
            }
            // This is set last, so whoever waits for Terminated sees the handle already closed and
            // the queue already empty.
            this.driverThread.ThreadStatus = ThreadControl.THREAD_STATUS.Terminated;
        }

        /*************************************************************************
         * readDirect(byte[] rxBuffer)
         * Takes an empty preallocated buffer and reads the USB port to see
         * if there is data available. Then it reads as many bytes as available.
         * Note be sure to check the returned length after reading to see how
         * many bytes are really available in the rxBuffer.
         *************************************************************************/
        protected override uint readDirect(ref byte[] rxBuffer)
        {
            // The method returns the number of bytes placed at the start of rxBuffer. It returns 0
            // for no data, no handle, a native error or an exception, and the buffer may then hold
            // stale bytes.
            uint bytesRead = 0;

            try
            {
                uint numberOfbytesToRead;

                // With no open handle, status is forced to NotConnected. This is how a close()
                // made elsewhere, such as after a failed write, gets the driver thread to
                // reconnect.
                if (USB_PortHandle == 0)
                {
                    status = STATUS_TYPES.NotConnected;
                    return (bytesRead);
                }

                /********************************
                 * Read number of bytes to read.
                 ********************************/
                numberOfbytesToRead = 0;
                // A failing queue query is treated as a lost device. The driver loop then calls
                // open() on its next pass.
                if (FT_GetQueueStatus(USB_PortHandle, ref numberOfbytesToRead) != FT_STATUS.FT_OK)
                {
                    this.status = STATUS_TYPES.NotConnected;
                    return (bytesRead);
                }

                /***************************************
                 * Acquire bytes or update status.
                 ***************************************/
                if (numberOfbytesToRead != 0)
                {
                    // The read is clamped to the buffer size. For example, with 10000 bytes queued
                    // and an 8192-byte buffer, 8192 bytes are read now and 1808 on the next call.
                    if (numberOfbytesToRead > rxBuffer.Length)
                        numberOfbytesToRead = (uint)rxBuffer.Length;

                    bytesRead = 0;
                    unsafe
                    {
                        fixed (byte* ptItem = rxBuffer)
                        {
                            // Only a non-OK result matters here. On success bytesRead holds what
                            // FT_Read delivered, which can be fewer than requested.
                            if (FT_Read(USB_PortHandle, ptItem, numberOfbytesToRead, ref bytesRead) == FT_STATUS.FT_OK)
                            {
                            }
                            else
                            {
                                this.status = STATUS_TYPES.NotConnected;
                                bytesRead = 0;
                                return (bytesRead);
                            }
                        }
                    }

                    // Status is set to Connected after every successful poll, whether or not any
                    // bytes arrived, so one good read undoes an earlier NotConnected.
                    this.status = STATUS_TYPES.Connected;
                }
                else
                {
                    this.status = STATUS_TYPES.Connected;
                }
            }
            catch (Exception ex)
            {
                DynoClientUSB.logger.TYPE_Error("USB readDirect failed." + "," + ex.ToString().Replace(',', '-'));
            }
            return (bytesRead);
        }

        /******************************************************************
         * open()
         * Opens a connection to the COMMs Box via USB.
         ******************************************************************/
        protected override STATUS_TYPES open()
        {
            // The result stays NotConnected unless every step through reading the serial number
            // succeeds. Any exception also leaves it NotConnected.
            STATUS_TYPES returnStatus = STATUS_TYPES.NotConnected;

            try
            {
                // The trailing NUL makes the description a C string, because FT_OpenEx reads
                // through a raw pointer with no length.
                byte[] description = Encoding.ASCII.GetBytes("Digital Dyno\x00");
                // Any handle still open is released first, so a reopen does not leave an earlier
                // handle open.
                if (USB_PortHandle != 0)
                {
                    close();
                }

                unsafe
                {
                    fixed (byte* ptDescription = description)
                    {
                        // On success the library writes the new handle into USB_PortHandle
                        // directly, so the field is already set before the setup calls below run.
                        if (FT_OpenEx(ptDescription, DriverUSB.FT_OPEN_BY_DESCRIPTION, ref USB_PortHandle) == FT_STATUS.FT_OK)
                        {
                            // The results of these setup calls are not checked. Whether the open
                            // succeeds depends only on FT_OpenEx and the device-info calls.
                            FT_ResetDevice(USB_PortHandle);
                            FT_SetBaudRate(USB_PortHandle, DriverUSB.FT_BAUD_750000);
                            FT_SetDataCharacteristics(USB_PortHandle, DriverUSB.FT_BITS_8, DriverUSB.FT_STOP_BITS_1, DriverUSB.FT_PARITY_NONE);
                            FT_SetFlowControl(USB_PortHandle, DriverUSB.FT_FLOW_RTS_CTS, 0, 0);
                            FT_SetRts(USB_PortHandle);
                            FT_Purge(USB_PortHandle, DriverUSB.FT_PURGE_TX | DriverUSB.FT_PURGE_RX);
                            // Read and write timeouts of 10 each are passed to the device. That
                            // bounds how long a single FT_Write in write() can block.
                            FT_SetTimeouts(USB_PortHandle, 10, 10);
                            FT_SetResetPipeRetryCount(USB_PortHandle, 100);
                            /* the following are needed to trickle the packets down */
                            FT_SetLatencyTimer(USB_PortHandle, 2);
                            // The latency timer of 2 and the 64-byte transfer sizes are set so
                            // that small packets are passed on without waiting to fill a larger
                            // block.
                            FT_SetUSBParameters(USB_PortHandle, 64, 64);

                            /***************************************************
                             * Get the Device's serialnumber from it directly.
                             ***************************************************/
                            {
                                byte[] nodeBuffer;
                                uint numberOfnodes;

                                numberOfnodes = 0;
                                // The device-info list is taken after the port is opened, and it
                                // is used only to get a serial number.
                                if (FT_CreateDeviceInfoList(ref numberOfnodes) == FT_STATUS.FT_OK)
                                {
                                    // Exactly one listed device is required. With zero or several
                                    // devices, no serial number is read and the open falls through
                                    // to the failure path.
                                    if (numberOfnodes == 1)
                                    {
                                        nodeBuffer = new byte[FT_DEVICE_INFO_LIST_NODE_SIZE];
                                        uint[] numberOfDevices = new uint[1];
                                        // The library receives the count through a pointer, so it
                                        // is kept in a one-element array that can be pinned with
                                        // fixed.
                                        numberOfDevices[0] = 1;
                                        fixed (byte* ptNodeBuffer = nodeBuffer)
                                        {
                                            fixed (uint* ptNumberOfDevices = numberOfDevices)
                                            {
                                                if (FT_GetDeviceInfoList(ptNodeBuffer, ptNumberOfDevices) == FT_STATUS.FT_OK)
                                                {
                                                    /*******************************************************
                                                     * Only grab the first node's serial number since
                                                     * only 1 node should even be available for serial
                                                     * number retrieval.
                                                     * Serialnumber stored in 
                                                     *         [16] to [16+16-1].
                                                     *******************************************************/
                                                    int i;
                                                    // The serial number ends at the first zero byte
                                                    // within the 16-byte field. For example, bytes
                                                    // 'A','B','C',0 give i = 3 and the string "ABC"; if
                                                    // none of the 16 bytes is zero, all 16 are used.
                                                    for (i = 0; i < 16; i++) if (nodeBuffer[16 + i] == 0) break;
                                                    byte[] snbytes = new byte[i];
                                                    for (int j = 0; j < i; j++) snbytes[j] = nodeBuffer[16 + j];
                                                    this.serialNumber_CommsBox = Encoding.ASCII.GetString(snbytes);
                                                    returnStatus = STATUS_TYPES.Connected;
                                                    // A new connection raises the shared reset flag so
                                                    // the rest of the program reacts to the fresh link.
                                                    // Remembering that raise lets a later failure raise
                                                    // it again.
                                                    DynoClientUSB.ResetNetworkConnection = true;
                                                    this.resetNetworkOnClose = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        /*******************************************
                         * Fallback for bad opens.
                         *******************************************/
                        if (returnStatus == STATUS_TYPES.NotConnected)
                        {
                            // This path runs when FT_OpenEx failed or the serial number could not
                            // be read. A handle that was opened is released so it is not left
                            // open.
                            if (USB_PortHandle != 0)
                                close();

                            // The handle is zeroed again because close() can leave it nonzero if
                            // FT_Close throws, since close() catches that exception itself.
                            this.USB_PortHandle = 0;

                            // The flag is raised on the first failed open after a success and then
                            // cleared. Repeated failed retries from the driver loop don't raise it
                            // again.
                            if (this.resetNetworkOnClose == true)
                            {
                                this.resetNetworkOnClose = false;
                                DynoClientUSB.ResetNetworkConnection = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DynoClientUSB.logger.TYPE_Error("USB open failed." + "," + ex.ToString().Replace(',', '-'));
            }

            // The caller stores this in status. Only Connected moves the driver loop into its
            // receive branch.
            return returnStatus;
        }

        /******************************************************************
         * Close()
         * Close connections to the COMMs Box via USB.
         ******************************************************************/
        protected override STATUS_TYPES close()
        {
            try
            {
                // A zero handle makes the call a no-op, so calling close() more than once is
                // harmless.
                if (USB_PortHandle != 0)
                {
                    FT_Close(USB_PortHandle);
                    // The handle is zeroed only after FT_Close returns. If that call throws, the
                    // old value stays and open()'s fallback clears it.
                    this.USB_PortHandle = 0;
                }
            }
            catch (Exception ex)
            {
                DynoClientUSB.logger.TYPE_Error("USB close failed." + "," + ex.ToString().Replace(',', '-'));
            }

            // Returns NotConnected in every case, including when no port was open. It does not
            // write the status field; callers that need it must assign the result.
            return STATUS_TYPES.NotConnected;
        }
    }
}
