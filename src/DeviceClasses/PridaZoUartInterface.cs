/*
 * Frames serial traffic: each write sends a fixed four-byte command, then the payload length as
 * four bytes, then the payload. Each read first takes an eight-byte reply header, throws if its
 * error code is nonzero, then reads the payload.
 */
using System;

namespace DeviceClasses
{
    public class PridaZoUartInterface : SerialPortInterface
    {
        byte[] ifaceCmd_Write = new byte[] { 2, 0xF1, 0, 0 };
        byte[] header = new byte[8];
        public PridaZoUartInterface(string devicePath)
            : base(devicePath)
        {
        }

        public override int Read(byte[] buffer, int count)
        {
            int result = base.Read(header, 8);
            if (result != 8)
                throw new CommunicationException("Only " + result + " instead of 8 bytes received.");
            // Header bytes 0–3 hold the error code and bytes 4–7 the payload length, in
            // BitConverter's byte order.
            int errorCode = BitConverter.ToInt32(header, 0);
            if (errorCode != 0)
                throw new CommunicationException("Interface error code 0x" + errorCode.ToString("X4") + " received.");
            int payloadLen = BitConverter.ToInt32(header, 4);
            // A reported length of 100 with count 64 reads only 64 bytes; the rest stays unread on
            // the port.
            if (payloadLen > count)
                payloadLen = count;
            result = base.Read(buffer, payloadLen);
            return result;
        }

        public override void Write(byte[] buffer, int count)
        {
            checkLastError();
            port.Write(ifaceCmd_Write, 0, 4);
            port.Write(BitConverter.GetBytes(count), 0, 4);
            port.Write(buffer, 0, count);
        }
    }
}
