/*
 * USB connection over DriverUSB. Opening starts the driver thread and then runs a flush handshake:
 * it sends a flush command and reads until the matching reply arrives, discarding any other
 * packets read in the meantime. CAN packets are written in their wrapped form, and only while the
 * driver reports Connected.
 */
namespace DynoClientUSB
{
    class ConnectionUSB : ConnectionBase
    {
        public ConnectionUSB()
            : base()
        {
            port = new DriverUSB();
        }

        public override void openConnection()
        {
            port.driverThread.ThreadStatus = ThreadControl.THREAD_STATUS.Start;
            systemFlush();
        }

        public override void closeConnection()
        {
            port.driverThread.ThreadStatus = ThreadControl.THREAD_STATUS.RequestToTerminated;
        }

        public override void writeConnection(CAN_Packet txCAN_Packet)
        {
            if (Status == ConnectionBase.STATUS_TYPES.Connected)
            {
                byte[] txCAN_PacketArray = txCAN_Packet.getWrappedPacket();
                port.write(txCAN_PacketArray, txCAN_PacketArray.Length);
            }
        }
        
        public override string ToString()
        {
            return port.ToString();
        }

        public int getPktsWaiting()
        { 
            // The cast holds because the constructor assigns a DriverUSB.
            return ((DriverUSB)port).getPktsWaiting();
        }

        void systemFlush()
        {
            // Up to five rounds, each sending one flush and polling up to 100 reads. With no reply
            // at all, each round spends at least about 100 ms in 1 ms sleeps, roughly half a
            // second overall.
            int systemFlush_retries = 5;
            CAN_Packet rxCAN_Packet = new CAN_Packet();

            while (systemFlush_retries > 0)
            {
                systemFlush_retries--;
                sendFlush();

                int alternativeflushSTOP = 0;
                int timeout = 100;
                while (timeout > 0)
                {
                    timeout--;

                    if (port.read(ref rxCAN_Packet))
                    {
                        // Each received packet resets the empty-read count.
                        alternativeflushSTOP = 0;
                        // Packets that do not match this reply are read and discarded, and a match
                        // ends all rounds at once.
                        if (rxCAN_Packet.CMD == 0x6F && rxCAN_Packet.ID == 0x10 &&
                            rxCAN_Packet.Payload_0 == 0x10 &&
                            rxCAN_Packet.Payload_2 == 0xA5 && rxCAN_Packet.Payload_3 == 0x55)
                        {
                            systemFlush_retries = 0;
                            break;
                        }
                    }
                    else
                    {
                        alternativeflushSTOP++;
                        if (alternativeflushSTOP > 1000)
                        {
                            systemFlush_retries = 0;
                            break;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(1);
                        }
                    }
                }
            }
        }

        void sendFlush()
        {
            CAN_Packet tx = new CAN_Packet();
            // The command and payload fields match the reply that systemFlush checks for, but the
            // ID differs: 0x01 is sent here and 0x10 is expected back.
            tx.ID = 0x01;
            tx.CMD = 0x6F;
            tx.Payload_0 = 0x10;
            tx.Payload_1 = 0x00;
            tx.Payload_2 = 0xA5;
            tx.Payload_3 = 0x55;
            tx.TSL = 0x00;
            tx.TSH = 0x00;

            byte[] txArray = tx.getWrappedPacket();
            port.write(txArray, txArray.Length);
        }
    }
}
