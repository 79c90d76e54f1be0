/*
 * Wraps a serial port that is read through its DataReceived event: each event copies the bytes
 * waiting, at most 127, into a new array and queues it, and receiveData hands those arrays to a
 * poller one at a time. open rebuilds the port from scratch, dropping any buffered data, and is
 * also the recovery path: a failed read or write, or a port error event, calls it again, though it
 * acts only while the relay thread is Running. sendData reopens a missing or closed port instead
 * of writing, and a completed write clears the lost-comms flag, which close sets again. The
 * synchronized methods share the instance lock, while the queue has its own lock so receiveData
 * never waits on port I/O.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text;

namespace DynoClientSerial
{
    class COM_SerialPort
    {
        #region buffers/queues
        /// <summary>
        /// FIFO of received chunks: filled by dataReceivedHandler on the port's event thread,
        /// emptied by receiveData on the polling thread, both under a lock on the queue itself.
        /// </summary>
        Queue<byte[]> IncomingBytes = new Queue<byte[]>();
        #endregion
        #region buffer
        /// <summary>
        /// One constant sizes the copy buffer and both driver buffer sizes set in open; the handler
        /// reads at most one byte less than this per event.
        /// </summary>
        const int rxBufferIndexMAX = 128;
        byte[] rxBuffer;
        /// <summary>
        /// Holds a byte count, not a position: first the number of bytes waiting, then the number
        /// actually read.
        /// </summary>
        int rxBufferIndex;
        #endregion
        /// <summary>
        /// Starts true and is set again by every close, so it only reads false between a write on
        /// an open port and the next close or reopen.
        /// </summary>
        private bool lostCommsFlag = true;
        public bool LostCommsFlag 
        { 
            get { return lostCommsFlag; }  
        }

        private SerialPort serialPort = null;

        /// <summary>
        /// Reopens only while the relay thread is Running, so error handlers cannot revive the port
        /// after a stop. The port name is taken after the '=' on the first line of the .DAT file.
        /// One thread at a time opens, closes, reads or writes the port, so none of them finds it
        /// replaced midway.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void open()
        {
            try
            {
                if (DynoClientSerial.ClientSerialThread.ThreadStatus == ThreadControl.THREAD_STATUS.Running)
                {
                    // Closing first releases the old port and its handlers before a new one is
                    // built, and sets lostCommsFlag.
                    close();
                    serialPort = new SerialPort();

                    #region buffers/queues reset
                    // The copy buffer and queue are reset so chunks from the previous port are not
                    // delivered after a reopen.
                    rxBuffer = new byte[rxBufferIndexMAX];
                    rxBufferIndex = 0;

                    lock (IncomingBytes)
                        IncomingBytes.Clear();
                    #endregion

                    // The settings file is read on every open, so a changed port name takes effect
                    // at the next reopen.
                    FileStream serialFile = new FileStream(Path.Combine(CommandLine.getInstallDirectory(), "DynoClientSerial.DAT"), FileMode.Open, FileAccess.Read);
                    StreamReader fileReader = new StreamReader(serialFile);
                    String serialPortNumber = fileReader.ReadLine();
                    serialFile.Close();
                    // Keeps the text after the first '=': "PORT=COM3" gives "COM3"; with no '=',
                    // IndexOf returns -1 and the whole trimmed line is used. An empty file makes
                    // ReadLine return null, the exception is swallowed, and the new port is left
                    // unopened.
                    serialPortNumber = serialPortNumber.Substring(serialPortNumber.IndexOf('=') + 1).Trim();

                    serialPort.PortName = serialPortNumber;
                    serialPort.StopBits = StopBits.One;
                    serialPort.BaudRate = 19200;
                    serialPort.DataBits = 8;
                    serialPort.Parity = Parity.None;
                    serialPort.Encoding = System.Text.Encoding.UTF8;
                    serialPort.ReadBufferSize = rxBufferIndexMAX;
                    serialPort.WriteBufferSize = rxBufferIndexMAX;
                    // DataReceived fires once 32 or more bytes are waiting, so chunks usually
                    // arrive in groups of at least that size.
                    serialPort.ReceivedBytesThreshold = 32;
                    serialPort.ReadTimeout = 500;
                    serialPort.WriteTimeout = 500;
                    serialPort.DataReceived += new SerialDataReceivedEventHandler(this.dataReceivedHandler);
                    serialPort.ErrorReceived += new SerialErrorReceivedEventHandler(this.errorsReceivedHandler);
                    serialPort.Open();
                    // Counts each completed open, the first one included; DynoClientSerial reports
                    // it and zeroes it only above one million.
                    DynoClientSerial.DEBUG_Serial_Resets++;
                }
            }
            catch { }
        }

        /// <summary>
        /// Works when no port exists, and sets lostCommsFlag in either case; leaves serialPort
        /// null, which the other methods treat as not open.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void close()
        {
            try
            {
                lostCommsFlag = true;
                if (serialPort != null)
                {
                    if (serialPort.IsOpen)
                        serialPort.Close();

                    serialPort.Dispose();
                    serialPort = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Raised on a thread other than the relay thread; being synchronized, it cannot run while
        /// open or close is replacing serialPort.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        void dataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            // Any failure here, including serialPort being null after a close, rebuilds the port
            // through open; the monitor is re-entrant, so that call does not block on the lock
            // this handler holds.
            try
            {
                rxBufferIndex = serialPort.BytesToRead;

                // serial port queue is bigger than the buffer.  VERY RARE EVENT.
                if (rxBufferIndex >= rxBufferIndexMAX)
                    rxBufferIndex = rxBufferIndexMAX - 1;

                // Read may return fewer bytes than asked, so the count is replaced by what was
                // read. Example: 200 waiting is clamped to 127, and the other 73 stay in the
                // driver for the next event.
                rxBufferIndex = serialPort.Read(rxBuffer, 0, rxBufferIndex);
                DynoClientSerial.DEBUG_Serial_Bytes += rxBufferIndex;
                    
                // A copy of exactly the bytes read is queued, because rxBuffer is overwritten by
                // the next event.
                byte[] data = new byte[rxBufferIndex];
                for (int i = 0; i < rxBufferIndex; i++)
                    data[i] = rxBuffer[i];
                
                // queue data packet
                lock (IncomingBytes)
                    IncomingBytes.Enqueue(data);
            }
            catch{ open(); }
        }

        /// <summary>
        /// A port error rebuilds the port at once; this handler is not synchronized itself, but
        /// open is.
        /// </summary>
        void errorsReceivedHandler(object sender, SerialErrorReceivedEventArgs e)
        {
            open();
        }

        /// <summary>
        /// Returns the oldest chunk, of whatever size it was read in, or null when none is waiting.
        /// </summary>
        public void receiveData(ref byte[] byteStream)
        {
            // Default
            byteStream = null;

            // Retrieve the next reading if availible
            lock (IncomingBytes)
                if (IncomingBytes.Count > 0)
                    byteStream = IncomingBytes.Dequeue();
        }

        /// <summary>
        /// When the port is missing or closed the data is dropped, not queued, and only a reopen is
        /// tried.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void sendData(byte[] data, int length)
        {
            try
            {
                if (serialPort == null || serialPort.IsOpen == false)
                {
                    if (DynoClientSerial.ClientSerialThread.ThreadStatus == ThreadControl.THREAD_STATUS.Running)
                        open();
                }
                else
                {
                    // A length of 0 skips the write, yet still clears lostCommsFlag while the port
                    // is open.
                    if (length > 0)
                        serialPort.Write(data, 0, length);
                    if (lostCommsFlag == true)
                        lostCommsFlag = false;
                }
            }
            catch{ open(); }          
        }
    }
}
