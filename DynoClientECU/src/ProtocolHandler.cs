/*
 * Turns CAN packets queued by a USB reader into ECU channel values for the dyno. It handles two
 * ECU formats, chosen by setCANFilter: Haltech frames of five packets with IDs 0x010 to 0x014, and
 * Motec frames of eighteen packets filtered to IDs 1520 to 1521. A process call (processHaltech or
 * processMotec) drops queued packets until one starts a frame, moves a whole frame into the frame
 * array and sets isFrameComplete. The matching send call copies the array out and clears the flag
 * so the next frame can be gathered, then validates the copy and writes each value as its own
 * network packet. The ecu* fields keep byte-swapped copies of selected values for logECUData and
 * go back to -1 whenever the ECU type is set.
 */
using System;
using System.Collections.Generic;

namespace DynoClientECU
{
    class ProtocolHandler
    {
        private const byte ECU_DEVICE_TYPE_HALTECH_V1 = 1; 
        private const byte ECU_DEVICE_TYPE_MOTEC_V1 = 2;
        
        /// <summary>
        /// HALTECH_CAN_FRAME_SIZE sizes the validation copy and HALTECH_FRAME_SIZE the gathering
        /// and decoding; both are five, so a Haltech frame is five packets everywhere.
        /// </summary>
        private const int HALTECH_CAN_FRAME_SIZE= 5;

        
        /// <summary>
        /// A Haltech frame is recognised by this ID at the queue head, and the same two IDs bound
        /// the hardware filter.
        /// </summary>
        private const uint HALTECH_FIRST_FRAME = 0x010; // hexadecimal = 00010
        private const uint HALTECH_LAST_FRAME  = 0x014;

        private const int HALTECH_FRAME_SIZE   = 5;


        /// <summary>
        /// Expected ID of the first validated packet; validHaltechFrame adds one per packet, so the
        /// five packets must carry 0x10, 0x11, 0x12, 0x13 and 0x14 in that order.
        /// </summary>
        private const int PKT_ID_START = 0x10; // hexadecimal
        /// <summary>
        /// These four values must appear in packet 3 bytes G and H and packet 4 bytes A and B, in
        /// this order, or validHaltechFrame rejects the frame.
        /// </summary>
        private const byte PKT_BYTE_SENT = 0x1E;
        private const byte MARKER_1 = 0xFC;
        private const byte MARKER_2 = 0xFB;
        private const byte MARKER_3 = 0xFA;

        private const uint MOTEC_CAN_FRAME_SIZE = 18;
        private const uint FIRST_FRAME_MOTEC = 1520;
        private const uint LAST_FRAME_MOTEC = 1521;
        /// <summary>
        /// A Motec last packet must hold this value in byte D, with the three markers below in
        /// bytes E, F and G.
        /// </summary>
        private const uint MOTEC_NO_OF_DATA_PER_PACKET = 139;
        // Marker bytes at end of Last packet
        private const uint MOTEC_MARKER_A=0xFC;
        private const uint MOTEC_MARKER_B=0xFB;
        private const uint MOTEC_MARKER_C=0xFA;

        /// <summary>
        /// sendMotecFrame decodes the first eleven packets as four 16-bit values each, and later
        /// runs three packets as eight single bytes each.
        /// </summary>
        private const int MOTEC_FRAME_IN_SEQ = 11;
        private const int MOTEC_SINGLE_IN_SEQ = 3;

        private const int MAX_FRAME_SIZE = 20; // could be the size of the frame. min 18 for Motec
        public const int TRAFFIC_BlockMAX = 5*1024; // maximum UDP packet with header
        public const int TRAFFIC_BlockMIN = 5; // required minimum as above.

        /// <summary>
        /// Handshake between the process and send calls: set once frame holds a full frame, cleared
        /// by freeFrame after the send call has copied it; while it is set, the process calls
        /// return without touching the queue.
        /// </summary>
        bool isFrameComplete;
        /// <summary>
        /// The caller's queue; every access here locks the queue object itself.
        /// </summary>
        Queue<CANUSB_Packet> queue;
        /// <summary>
        /// Working copies filled by the send calls, checked by the matching valid method and
        /// cleared after every send.
        /// </summary>
        Queue<CANUSB_Packet> haltechCanBuffer = new Queue<CANUSB_Packet>();
        Queue<CANUSB_Packet> motecCanBuffer = new Queue<CANUSB_Packet>();
        /// <summary>
        /// Holds one gathered frame: Haltech in slots 0 to 4, Motec in slots 0 to 17; accessed
        /// under lock(frame).
        /// </summary>
        CANUSB_Packet[] frame = new CANUSB_Packet[MAX_FRAME_SIZE];

        /// <summary>
        /// Last decoded values with their bytes swapped, read only by logECUData; -1 means nothing
        /// has been decoded since construction or the last setCANFilter.
        /// </summary>
        int ecuRPM;            
        int ecuOilPressure;    
        int ecuFuelPressure;
        int ecuThrottlePosition;
        int ecuManifoldPressure;
        int ecuAirTemperature;    
        int ecuIgnitionAdvance;    

        /// <summary>
        /// Keeps the caller's queue object, so the packets the caller enqueues are the ones the
        /// process calls consume.
        /// </summary>
        public ProtocolHandler(ref Queue<CANUSB_Packet> ourQueue)
        { 
            isFrameComplete = false;

            queue = ourQueue;
            resetECUValues();
        }  // CTOR

        void resetECUValues()
        {
            ecuRPM              =   -1;
            ecuOilPressure      =   -1;
            ecuFuelPressure     =   -1;
            ecuThrottlePosition =   -1;
            ecuManifoldPressure =   -1;
            ecuAirTemperature   =   -1;
            ecuIgnitionAdvance  =   -1;
        }

        bool haveCompleteFrame()
        {
            return isFrameComplete;
        } // haveCompleteFrame

        void freeFrame()
        {
            isFrameComplete = false;
        } // freeFrame

        /// <summary>
        /// Leaves pkt as passed when pktIndex is outside 0 to 19, so the caller gets back the
        /// default packet it supplied.
        /// </summary>
        void readFrame(ref CANUSB_Packet pkt, int pktIndex)
        {
            lock (frame)
            {
                if ((pktIndex >= 0) && (pktIndex < MAX_FRAME_SIZE))
                    pkt = frame[pktIndex];
            }
        } // readFrame


        /// <summary>
        /// Any ECU type other than 1 or 2 leaves the device filter as it was, but still drops a
        /// pending frame and resets the logged values. setMsgFilter only records the range;
        /// applyMsgFilter sends it to the hardware.
        /// </summary>
        public void setCANFilter(USBDeviceBase usbDevice, byte newEcuType)
        {
            isFrameComplete = false;
            resetECUValues();
            switch(newEcuType)
            {
                case ECU_DEVICE_TYPE_MOTEC_V1:
                    usbDevice.setMsgFilter(FIRST_FRAME_MOTEC,LAST_FRAME_MOTEC);
                    usbDevice.applyMsgFilter(FIRST_FRAME_MOTEC,LAST_FRAME_MOTEC);
                    break;

                case ECU_DEVICE_TYPE_HALTECH_V1:
                    usbDevice.setMsgFilter(HALTECH_FIRST_FRAME, HALTECH_LAST_FRAME);
                    usbDevice.applyMsgFilter(HALTECH_FIRST_FRAME, HALTECH_LAST_FRAME);
                    break;
            }
        } // setCANFilter

        int numberOfPacketsWaiting()
        {
            int numPkts = 0;
            lock (queue)
            {
                numPkts = queue.Count;
            }
            return numPkts;
        } // numberOfPacketsWaiting

        /// <summary>
        /// Returns false and leaves msg as passed when the queue is empty; takeFromQueue behaves
        /// the same way but also removes the head.
        /// </summary>
        bool peekFromQueue(ref CANUSB_Packet msg)
        {
            lock (queue)
            {

                if (queue.Count > 0)
                {
                    msg = queue.Peek();
                    return true;
                }
            }
            return false;
        } // peekFromQueue
        bool takeFromQueue(ref CANUSB_Packet msg)
        {
            lock (queue)
            {

                if (queue.Count > 0)
                {
                    msg = queue.Dequeue();
                    return true;
                }
            }
            return false;
        } // takeFromQueue

        // Send ECU data out onto the Tcp port to the Dyno
        void sendECUChannel(int channel, int value)
        {
            // Each call builds and writes one packet, so a Haltech frame costs 13 writes and a
            // Motec frame 87. The lock serialises these writes with other code that locks the same
            // connection object.
            ECUPacket pkt = new ECUPacket();
            pkt.fillPacket(channel, value);
            lock (DynoClientECU.connectionNetwork)
            {
                DynoClientECU.connectionNetwork.writeConnection(pkt.packet);
            }
        } // sendECUChannel
        public void logECUData(string str)
        {
            // Integer division by 10 truncates, so a stored 35 prints as 3 and an unset -1 prints
            // as 0; RPM and manifold pressure print as stored, so an unset value shows -1.
            string str2 = str + "\n" +
                "ECU Data:\n" +
                "RPM                  = " + ecuRPM + " rpm\n" +
                "Oil Pressure         = " + ecuOilPressure / 10 + " Bar\n" +
                "Fuel Pressure        = " + ecuFuelPressure / 10 + " Bar\n" +
                "Throttle Position    = " + ecuThrottlePosition / 10 + " %\n" +
                "Manifold Pressure    = " + ecuManifoldPressure + " mBar\n" +
                "Air Temperature      = " + ecuAirTemperature / 10 + " deg C\n" +
                "Ignition Advance     = " + ecuIgnitionAdvance / 10 + " Degree\n";
            DynoClientECU.logger.TYPE_Report(str2);
        }
        /// <summary>
        /// Needs five waiting packets. It drops packets from the head until one has ID 0x010, then
        /// moves five into frame only if five are still waiting. Example: with 0x012, 0x013, 0x014,
        /// 0x010, 0x011, 0x012, 0x013, 0x014 queued, three are dropped and the remaining five form
        /// the frame. If fewer than five remain after aligning, the 0x010 packet stays at the head
        /// and the next call starts from it. Only the first ID is checked here.
        /// </summary>
        public void processHaltech()
        {
            bool isFrameFound = false;
            CANUSB_Packet msg = new CANUSB_Packet();

            if (haveCompleteFrame())
            {
                return;
            }

            
            int num = numberOfPacketsWaiting();
            if (num < HALTECH_FRAME_SIZE)
            {
                return;
            }

            while (!isFrameFound)
            {
                msg = new CANUSB_Packet();
                if (true == peekFromQueue(ref msg))
                {
                    if (msg.ID == HALTECH_FIRST_FRAME)
                    {
                        isFrameFound = true;
                        break;
                    }
                    else
                    {
                        takeFromQueue(ref msg);
                    }
                }
                else break;
            }
            if (isFrameFound)
            {
                num = numberOfPacketsWaiting();
                if (num >= HALTECH_FRAME_SIZE)
                {
                    lock (frame)
                    {
                        msg = new CANUSB_Packet();
                        for (int i = 0; i < HALTECH_FRAME_SIZE; i++)
                        {
                            takeFromQueue(ref msg);
                            frame[i] = msg;
                        }
                        isFrameComplete = true;
                        DynoClientECU.DEBUG_Frames_Read++;
                    }
                }
            }
        } // processHaltech
        public void sendHaltechData()
        {
            // Does nothing until processHaltech has set isFrameComplete.
            if (haveCompleteFrame())
            {
                sendHaltechFrame();
            }
            
        } // sendHaltechData

        /// <summary>
        /// Copies the frame out before freeFrame, so processHaltech can gather the next frame while
        /// this one is checked and sent. Each 16-bit field goes out raw, and seven byte-swapped
        /// copies are kept for logging.
        /// </summary>
        void sendHaltechFrame()
        {
            CANUSB_Packet[] canBuffer;

            for (int i = 0; i < HALTECH_FRAME_SIZE; i++)
            {
                CANUSB_Packet msg = new CANUSB_Packet();
                readFrame(ref msg, i);
                haltechCanBuffer.Enqueue(msg);
            }
            freeFrame();
            if (validHaltechFrame())
            {
                canBuffer = new CANUSB_Packet[HALTECH_FRAME_SIZE];
                haltechCanBuffer.CopyTo(canBuffer, 0);

                // Channel layout: 1 to 3 are packet 0 fields A to C, 4 to 7 are packet 1 fields A
                // to D, 8 to 10 are packet 2 fields A, B and D, and 11 to 13 are packet 3 fields A
                // to C; packet 4 is not sent.
                int chan = 1;
                int value = 0;

                value = canBuffer[0].Msg.dataA16;
                sendECUChannel(chan, value);
                ecuRPM = swap2Bytes(value);
                
                chan++;
                value = canBuffer[0].Msg.dataB16;
                sendECUChannel(chan, value);
                chan++;
                value = canBuffer[0].Msg.dataC16;
                sendECUChannel(chan, value);
                ecuOilPressure = swap2Bytes(value);
                
                chan++;
                value = canBuffer[1].Msg.dataA16;
                sendECUChannel(chan, value);
                chan++;
                value = canBuffer[1].Msg.dataB16;
                sendECUChannel(chan, value);
                ecuFuelPressure = swap2Bytes(value);
                
                chan++;
                value = canBuffer[1].Msg.dataC16;
                sendECUChannel(chan, value);
                chan++;
                value = canBuffer[1].Msg.dataD16;
                sendECUChannel(chan, value);
                ecuThrottlePosition = swap2Bytes(value); 
                
                chan++;
                value = canBuffer[2].Msg.dataA16;
                sendECUChannel(chan, value);
                ecuManifoldPressure = swap2Bytes(value); 
                
                chan++;
                value = canBuffer[2].Msg.dataB16;
                sendECUChannel(chan, value);
                ecuAirTemperature = swap2Bytes(value); 
                
                chan++;
                value = canBuffer[2].Msg.dataD16;
                sendECUChannel(chan, value);
                chan++;
                
                value = canBuffer[3].Msg.dataA16;
                sendECUChannel(chan, value);
                ecuIgnitionAdvance = swap2Bytes(value);
                
                chan++;
                value = canBuffer[3].Msg.dataB16;
                sendECUChannel(chan, value);
                chan++;
                value = canBuffer[3].Msg.dataC16;
                sendECUChannel(chan, value);

                DynoClientECU.DEBUG_Frames_Written++;
            }
            // Cleared on every path, so the next call starts from an empty buffer and the
            // exact-count check in validHaltechFrame sees only that frame.
            haltechCanBuffer.Clear();
        } // sendHaltechFrame

        /// <summary>
        /// Swaps the low two bytes and drops anything above them: 0x1234 becomes 0x3412, and 0x0A01
        /// becomes 0x010A, which is 266.
        /// </summary>
        int swap2Bytes(int value)
        {
            value = value & 0xffff;
            return ((value & 0xff) * 256) + (value / 256);
        }

        /// <summary>
        /// Checks the copy in haltechCanBuffer in three steps: exactly five packets with IDs 0x10
        /// to 0x14 in order, then the four marker bytes, then a checksum. Any failure clears the
        /// buffer and counts a format error.
        /// </summary>
        bool validHaltechFrame()
        {
            bool success = false;

            CANUSB_Packet[] localFrame;
            int pktIdx = 0;

            lock (haltechCanBuffer)
            {

                localFrame = new CANUSB_Packet[HALTECH_CAN_FRAME_SIZE];
                pktIdx = 0;
                if (haltechCanBuffer.Count == HALTECH_CAN_FRAME_SIZE)
                {
                    haltechCanBuffer.CopyTo(localFrame, 0);
                    success = true;

                    byte testID = PKT_ID_START;
                    for (pktIdx = 0; pktIdx < HALTECH_CAN_FRAME_SIZE; pktIdx++)
                    {
                        if (localFrame[pktIdx].ID != testID)
                        {
                            success = false;
                            break;
                        }

                        testID++;
                    }

                    // Now do the last two frames
                    if (success
                        && (localFrame[HALTECH_FRAME_SIZE - 2].Msg.dataG8 != PKT_BYTE_SENT
                        || localFrame[HALTECH_FRAME_SIZE - 2].Msg.dataH8 != MARKER_1
                        || localFrame[HALTECH_FRAME_SIZE - 1].Msg.dataA8 != MARKER_2
                        || localFrame[HALTECH_FRAME_SIZE - 1].Msg.dataB8 != MARKER_3))
                    {
                        // not found markers
                        success = false;
                    }
                    // now do the sum check over the whole frame, excluding the checksum.
                    if (success)
                    {
                        // Each packet's eight bytes are added as an int, cut to a byte, then added
                        // into a byte sum that wraps at 256; bytes summing to 300 contribute 44.
                        // After the loop pktIdx is 4, so the last packet's bytes A and B are added
                        // and its byte C must equal the total.
                        byte sum = 0;
                        for (pktIdx = 0; pktIdx < (HALTECH_FRAME_SIZE - 1); pktIdx++)
                        {
                            sum += (byte)(localFrame[pktIdx].Msg.dataA8 + localFrame[pktIdx].Msg.dataB8
                                                + localFrame[pktIdx].Msg.dataC8 + localFrame[pktIdx].Msg.dataD8
                                                + localFrame[pktIdx].Msg.dataE8 + localFrame[pktIdx].Msg.dataF8
                                                + localFrame[pktIdx].Msg.dataG8 + localFrame[pktIdx].Msg.dataH8);
                        }
                        sum += (byte)(localFrame[pktIdx].Msg.dataA8 + localFrame[pktIdx].Msg.dataB8);
                        if (sum != localFrame[pktIdx].Msg.dataC8)
                            success = false;
                    }
                }
            }

            // if we got here with success, everything seems OK.
            if (success)
                return (true);

            haltechCanBuffer.Clear();
            DynoClientECU.DEBUG_Format_Errors++;
            return (false);
        } // validHaltechFrame

        /// <summary>
        /// The Motec frame is aligned on the packet that isLastMotecPacket recognises. 19 waiting
        /// packets are required before the search starts, and again after it.
        /// </summary>
        public void processMotec()
        {
            bool isFrameFound = false;
            CANUSB_Packet msg = new CANUSB_Packet();

            if (haveCompleteFrame())
            {
                return;
            }

            int num = numberOfPacketsWaiting();
            // Nineteen because a frame is built from the leading last packet, which is dropped,
            // seventeen data packets and a peeked eighteenth; with 19 waiting, 18 are taken and
            // one is still there to peek.
            if (num < MOTEC_CAN_FRAME_SIZE + 1)
            {
                return;
            }


            // Drops packets from the head until a last packet heads the queue. If the queue
            // empties first, no frame is built and the next call searches again.
            while (!isFrameFound)
            {
                msg = new CANUSB_Packet();
                if (true == peekFromQueue(ref msg))
                {
                    if (true == isLastMotecPacket(ref msg))
                    {
                        isFrameFound = true;
                        break;
                    }
                    else
                    {
                        takeFromQueue(ref msg);
                    }
                }
                else break;
            }
            if (isFrameFound)
            {
                num = numberOfPacketsWaiting();
                if (num >= MOTEC_CAN_FRAME_SIZE + 1)
                {
                    lock (frame)
                    {
                        msg = new CANUSB_Packet();
                        // The previous frame's last packet heads the queue and is dropped. The next
                        // 17 packets are the data; this frame's last packet is only peeked, so it
                        // stays queued and aligns the next frame.
                        takeFromQueue(ref msg);
                        for (int i = 0; i <(MOTEC_CAN_FRAME_SIZE - 1); i++)
                        {
                            takeFromQueue(ref msg);
                            frame[i] = msg;
                        }
                        // The peeked packet is not checked here; validMotecFrame rejects the frame
                        // unless it is a last packet.
                        peekFromQueue(ref msg);
                        frame[MOTEC_CAN_FRAME_SIZE - 1] = msg;
                        isFrameComplete = true;
                        DynoClientECU.DEBUG_Frames_Read++;
                    }
                }
            }
        } // processMotec
        public void sendMotecData()
        {
            // Does nothing until processMotec has set isFrameComplete.
            if (haveCompleteFrame())
            {
                sendMotecFrame();
            }
        } // sendMotecData
        /// <summary>
        /// Copies all eighteen slots out, frees the frame for processMotec, validates, then sends
        /// channels 1 to 87 in packet order. Packets 0 to 10 give four 16-bit values each (channels
        /// 1 to 44), packet 11 gives A16 then bytes C to H (45 to 51), packet 12 gives bytes A and
        /// B then B16 to D16 (52 to 56), packet 13 gives A16 to D16 (57 to 60), packets 14 to 16
        /// give eight bytes each (61 to 84) and packet 17 gives bytes A to C (85 to 87).
        /// </summary>
        void sendMotecFrame()
        {
            CANUSB_Packet[] canBuffer;
            
            int chan = 0;
            int value;

            for (int i = 0; i < MOTEC_CAN_FRAME_SIZE; i++)
            {
                CANUSB_Packet msg = new CANUSB_Packet();
                readFrame(ref msg, i);
                motecCanBuffer.Enqueue(msg);
            }
            freeFrame();

            if (validMotecFrame())
            {
                canBuffer = new CANUSB_Packet[MOTEC_CAN_FRAME_SIZE];
                motecCanBuffer.CopyTo(canBuffer, 0);
                // now load the buffer into something ordered.

                int pktId = 0;
                // Logged copies come from packet 0 (RPM, throttle, manifold pressure, air
                // temperature), packet 2 fields C and D (fuel and oil pressure) and packet 10
                // field B (ignition advance).
                for (pktId = 0; pktId < MOTEC_FRAME_IN_SEQ; pktId++)
                {
                    chan++;
                    value = canBuffer[pktId].Msg.dataA16;
                    sendECUChannel(chan, value);
                    if (pktId == 0)
                        ecuRPM = swap2Bytes(value);

                    chan++;
                    value = canBuffer[pktId].Msg.dataB16;
                    sendECUChannel(chan, value);
                    if (pktId == 0)
                        ecuThrottlePosition = swap2Bytes(value);
                    else if (pktId == MOTEC_FRAME_IN_SEQ - 1)
                        ecuIgnitionAdvance = swap2Bytes(value);

                    chan++;
                    value = canBuffer[pktId].Msg.dataC16;
                    sendECUChannel(chan, value);
                    if (pktId == 0)
                        ecuManifoldPressure = swap2Bytes(value);
                    else if (pktId == 2)
                        ecuFuelPressure = swap2Bytes(value);

                    chan++;
                    value = canBuffer[pktId].Msg.dataD16;
                    sendECUChannel(chan, value);
                    if (pktId == 0)
                        ecuAirTemperature = swap2Bytes(value);
                    else if (pktId == 2)
                        ecuOilPressure = swap2Bytes(value);
                }

                // pktId is 11 here, left by the loop; the steps that follow advance it by hand up
                // to packet 17.
                chan++;
                value = canBuffer[pktId].Msg.dataA16;
                sendECUChannel(chan, value);
                chan++;
                value = canBuffer[pktId].Msg.dataC8;
                sendECUChannel(chan, value);
                chan++;
                value = canBuffer[pktId].Msg.dataD8;
                sendECUChannel(chan, value);
                chan++;
                value = canBuffer[pktId].Msg.dataE8;
                sendECUChannel(chan, value);
                chan++;
                value = canBuffer[pktId].Msg.dataF8;
                sendECUChannel(chan, value);
                chan++;
                value = canBuffer[pktId].Msg.dataG8;
                sendECUChannel(chan, value);
                chan++;
                value = canBuffer[pktId].Msg.dataH8;
                sendECUChannel(chan, value);

                pktId++;
                chan++;
                value = canBuffer[pktId].Msg.dataA8;
                sendECUChannel(chan, value);
                chan++;
                value = canBuffer[pktId].Msg.dataB8;
                sendECUChannel(chan, value);
                chan++;
                value = canBuffer[pktId].Msg.dataB16;
                sendECUChannel(chan, value);
                chan++;
                value = canBuffer[pktId].Msg.dataC16;
                sendECUChannel(chan, value);
                chan++;
                value = canBuffer[pktId].Msg.dataD16;
                sendECUChannel(chan, value);

                pktId++;
                chan++;
                value = canBuffer[pktId].Msg.dataA16;
                sendECUChannel(chan, value);
                chan++;
                value = canBuffer[pktId].Msg.dataB16;
                sendECUChannel(chan, value);
                chan++;
                value = canBuffer[pktId].Msg.dataC16;
                sendECUChannel(chan, value);
                chan++;
                value = canBuffer[pktId].Msg.dataD16;
                sendECUChannel(chan, value);

                for (int i = 0; i < MOTEC_SINGLE_IN_SEQ; i++)
                {
                    pktId++;
                    chan++;
                    value = canBuffer[pktId].Msg.dataA8;
                    sendECUChannel(chan, value);
                    chan++;
                    value = canBuffer[pktId].Msg.dataB8;
                    sendECUChannel(chan, value);
                    chan++;
                    value = canBuffer[pktId].Msg.dataC8;
                    sendECUChannel(chan, value);
                    chan++;
                    value = canBuffer[pktId].Msg.dataD8;
                    sendECUChannel(chan, value);
                    chan++;
                    value = canBuffer[pktId].Msg.dataE8;
                    sendECUChannel(chan, value);
                    chan++;
                    value = canBuffer[pktId].Msg.dataF8;
                    sendECUChannel(chan, value);
                    chan++;
                    value = canBuffer[pktId].Msg.dataG8;
                    sendECUChannel(chan, value);
                    chan++;
                    value = canBuffer[pktId].Msg.dataH8;
                    sendECUChannel(chan, value);
                }

                pktId++;
                chan++;
                value = canBuffer[pktId].Msg.dataA8;
                sendECUChannel(chan, value);
                chan++;
                value = canBuffer[pktId].Msg.dataB8;
                sendECUChannel(chan, value);
                chan++;
                value = canBuffer[pktId].Msg.dataC8;
                sendECUChannel(chan, value);

                DynoClientECU.DEBUG_Frames_Written ++;
            }
            // Cleared on every path, so the exact-count check in validMotecFrame sees only the
            // next frame.
            motecCanBuffer.Clear();

        } // sendMotecFrame

        /// <summary>
        /// Passes only when there are exactly eighteen packets and the last one is a Motec last
        /// packet. Any failure clears the buffer and counts a format error.
        /// </summary>
        bool validMotecFrame()
        {
            bool success = false;

            CANUSB_Packet[] localFrame;

            lock (motecCanBuffer)
            {
                localFrame = new CANUSB_Packet[MOTEC_CAN_FRAME_SIZE];
                if (motecCanBuffer.Count == MOTEC_CAN_FRAME_SIZE)
                {
                    motecCanBuffer.CopyTo(localFrame, 0);
                    success = isLastMotecPacket(ref localFrame[MOTEC_CAN_FRAME_SIZE - 1]);
                }
            }

            // if we got here with success, everything seems OK.
            if (success)
                return (true);

            motecCanBuffer.Clear();
            DynoClientECU.DEBUG_Format_Errors++;
            return (false);
        } // validMotecFrame

        /// <summary>
        /// Recognises a frame's last packet by ID 1520, byte D equal to 139 and bytes E to G equal
        /// to 0xFC, 0xFB and 0xFA.
        /// </summary>
        bool isLastMotecPacket(ref CANUSB_Packet msg)
        {
            if (msg.ID == FIRST_FRAME_MOTEC
                && msg.DataD8 == MOTEC_NO_OF_DATA_PER_PACKET
                && msg.DataE8 == MOTEC_MARKER_A
                && msg.DataF8 == MOTEC_MARKER_B
                && msg.DataG8 == MOTEC_MARKER_C)
            {
                return true;
            }
            return false;
        } // isLastMotecPacket
    } // class
}
