/*
 * Wraps a System.IO.Ports serial port as a CommunicationInterface that works in one of two modes.
 * In raw mode Read fills up to the requested byte count. In line mode each Write appends a
 * terminator and each Read returns one ASCII line. The NewLine property switches between the
 * modes. Errors the port reports through its ErrorReceived event are kept in one field and become
 * a CommunicationException at the start of the next Read or Write, so a fault is reported on a
 * later call, not when it happened.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Collections.Generic;

namespace DeviceClasses
{
    public class SerialPortInterface : CommunicationInterface
    {
        private string devicePath;
        protected SerialPort port;
        /// <summary>
        /// True when NewLine was last set to a non-empty string; this flag chooses the line-based
        /// paths in Read and Write.
        /// </summary>
        private bool useNewLine;

        public static string[] FindInterfaces()
        {
            return SerialPort.GetPortNames();
        }


        public SerialPortInterface(string devicePath)
        {
            this.devicePath = devicePath;
            port = new SerialPort(this.devicePath);
            port.ErrorReceived += new SerialErrorReceivedEventHandler(Port_ErrorReceived);

            // The defaults are 57600 baud, 8 data bits, no parity, one stop bit and no handshake,
            // and Timeout sets the read and write timeouts together to 500 ms.
            BaudRate = 57600;
            port.DataBits = 8;
            port.Parity = Parity.None;
            port.StopBits = StopBits.One;
            port.Handshake = Handshake.None;

            Timeout = 500;

            port.Encoding = Encoding.ASCII; // "ASCII" is the default anyway
        }

        public override void Open() => port.Open();

        public override void Close() => port.Close();

        public override bool IsOpen => port.IsOpen;

        public override string DevicePath => devicePath;


        public int Timeout
        {
            get => port.ReadTimeout;
            set
            {
                port.ReadTimeout = value;
                port.WriteTimeout = value;
            }
        }

        public string NewLine
        {
            // Reports an empty string while line mode is off, even though the port still holds its
            // own terminator.
            get => useNewLine ? port.NewLine : "";
            set
            {
                // Null or empty switches line mode off and leaves port.NewLine unchanged, while
                // any other value switches it on and becomes the terminator.
                useNewLine = !String.IsNullOrEmpty(value);
                if (useNewLine)
                    port.NewLine = value;
            }
        }

        public int BaudRate
        {
            get => port.BaudRate;
            set => port.BaudRate = value;
        }

        /// <summary>
        /// Sets the port terminator directly without switching line mode on or off, unlike NewLine.
        /// </summary>
        public string LineTerminator
        {
            get => port.NewLine;
            set => port.NewLine = value;
        }

        public static int[] StandardBaudRates => new int[] { 300, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600, 3000000 };

        public override int Read(byte[] buffer, int count)
        {
            checkLastError();
            int ret;
            // Line mode ignores count. ReadLine returns the text without its terminator, and the
            // whole line must fit in buffer or an exception is thrown.
            if (useNewLine)
            {
                string s = port.ReadLine();
                byte[] buf2 = Encoding.ASCII.GetBytes(s);
                if (buf2.Length > buffer.Length)
                    throw new Exception("Serial port supplied input buffer too small.");
                buf2.CopyTo(buffer, 0);
                ret = buf2.Length;
            }
            else
            {
                ret = 0;
                int n;
                // Raw mode keeps reading until count bytes have arrived. A read that times out
                // throws, so a partly received block is not returned.
                while (count > 0 && (n = port.Read(buffer, ret, count)) > 0)
                {
                    ret += n;
                    count -= n;
                }
            }
            return ret;
        }

        public override void Write(byte[] buffer, int count)
        {
            checkLastError();
            port.Write(buffer, 0, count);
            // In line mode the terminator goes out as a separate write after the data.
            if (useNewLine) port.Write(port.NewLine);
        }

        private SerialError lastError;

        private void Port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            // Overwrites any earlier error that has not been reported yet, so only the latest
            // event type is kept.
            lastError = e.EventType;
        }

        protected void checkLastError()
        {
            if (lastError == 0)
                return;
            SerialError error = lastError;
            // Cleared before throwing, so each stored error is reported only once.
            lastError = 0;
            // When several flags are set, only the first in this order is reported: framing,
            // overrun, input overflow, parity, output full.
            if ((error & SerialError.Frame) != 0)
                throw new CommunicationException("Serial port framing error.");
            else if ((error & SerialError.Overrun) != 0)
                throw new CommunicationException("Serial port character buffer overrrun.");
            else if ((error & SerialError.RXOver) != 0)
                throw new CommunicationException("Serial port input buffer overflow.");
            else if ((error & SerialError.RXParity) != 0)
                throw new CommunicationException("Serial port parity error.");
            else if ((error & SerialError.TXFull) != 0)
                throw new CommunicationException("Serial port output buffer full.");
            throw new CommunicationException("Unknown serial port error.");
        }

    }
}
